/*
 * Checks the JSON decoding path and value conversion. Probe wraps JsonDecoder's GetPostObject so a
 * JSON package can be turned into a post object, using a DataSet for the column types and a JSON
 * schema for defaults and formats. JsonSafeConvert is then checked turning single values into a
 * schema's declared JSON type and back into column values.
 */
using System;
using System.Data;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Britevex.Core;
using Britevex.Post;
using Britevex.Post.Filters.Json;
using Britevex.Server.Database;
using Xunit;

namespace BritevexPostFilters.Tests
{
    public class JsonFrameworkTests
    {
        /// <summary>
        /// Only forwards its arguments to the inherited GetPostObject, so the test can call it with
        /// a package, id, factory and schema of its own.
        /// </summary>
        private class Probe : JsonDecoder
        {
            public PostObject Decode(JObject joPostObject, ZentemexObject id, PostObjectSchemeFactory factory, PostJsonSchema schema)
            {
                return GetPostObject(joPostObject, id, factory, schema);
            }
        }

        [Fact]
        public void DecoderFillsAbsentPropertiesFromSchemaDefaults()
        {
            var scheme = new DataSet("UI");
            var table = scheme.Tables.Add("SMDOCUMENTS");
            table.Columns.Add("ID", typeof(string));
            table.Columns.Add("OPCODE", typeof(int));
            table.Columns.Add("CREATEDAT", typeof(DateTime));
            table.Columns.Add("TOTALSUM", typeof(decimal));
            // Row properties sit under PACKAGE.POSTOBJECT[].UI.SMDOCUMENTS[]. OPCODE and TOTALSUM
            // carry defaults, and TOTALSUM accepts a number or null.
            var schema = new PostJsonSchema("UI", JSchema.Parse(@"{""properties"":{""PACKAGE"":{""properties"":{""POSTOBJECT"":{""type"":""array"",
                ""items"":{""properties"":{""UI"":{""properties"":{""SMDOCUMENTS"":{""type"":""array"",""items"":{""properties"":{
                ""ID"":{""type"":""string""},""OPCODE"":{""type"":""integer"",""default"":64},
                ""CREATEDAT"":{""type"":""string"",""format"":""date-time""},
                ""TOTALSUM"":{""anyOf"":[{""type"":""number""},{""type"":""null""}],""default"":1}}}}}}}}}}}}}"));
            // The row leaves out OPCODE, gives TOTALSUM as the string "12.50" and adds EXTRA,
            // which has no column. Decoding still succeeds, and each missing or mistyped value is
            // brought to its column's type.
            var data = JObject.Parse(@"{""UI"":{""SMDOCUMENTS"":[{""ID"":""7"",""CREATEDAT"":""2024-03-01T10:20:00"",""TOTALSUM"":""12.50"",""EXTRA"":1}]}}");

            using (var db = TestHost.Database(scheme))
            using (var factory = new PostObjectSchemeFactory(db))
            using (var postObject = new Probe().Decode(data, new ZentemexObject("UI", "7"), factory, schema))
            {
                var row = postObject.Content.Tables["SMDOCUMENTS"].Rows[0];
                // OPCODE takes the schema default 64. TOTALSUM's default of 1 is ignored because a
                // value is present.
                Assert.Equal(64, row["OPCODE"]);
                Assert.Equal(12.50m, row["TOTALSUM"]);
                Assert.Equal(new DateTime(2024, 3, 1, 10, 20, 0), row["CREATEDAT"]);
                // The decoded rows are expected to carry no pending changes.
                Assert.Equal(DataRowState.Unchanged, row.RowState);
            }
        }

        [Fact]
        public void SafeConvertFollowsSchemaType()
        {
            var date = new DateTime(2024, 3, 1, 10, 20, 0);
            // The schema Format picks the text shape: date-time keeps the time, while date drops
            // it.
            Assert.Equal("2024-03-01T10:20:00", (string)JsonSafeConvert.ToSchemaType(date, new JSchema { Type = JSchemaType.String, Format = "date-time" }, "F"));
            Assert.Equal("2024-03-01", (string)JsonSafeConvert.ToSchemaType(date, new JSchema { Type = JSchemaType.String, Format = "date" }, "F"));
            // The string "42" comes back as an Integer token because the schema asks for an
            // integer.
            Assert.Equal(JTokenType.Integer, JsonSafeConvert.ToSchemaType("42", new JSchema { Type = JSchemaType.Integer }, "F").Type);
            // An anyOf of number and null is treated as number.
            Assert.Equal(2.5m, (decimal)JsonSafeConvert.ToSchemaType(2.5m, new JSchema { AnyOf = { new JSchema { Type = JSchemaType.Number }, new JSchema { Type = JSchemaType.Null } } }, "F"));
            // DBNull becomes a JSON null whatever type the schema declares.
            Assert.Equal(JTokenType.Null, JsonSafeConvert.ToSchemaType(DBNull.Value, new JSchema { Type = JSchemaType.String }, "F").Type);
            // Look-ups return ids as strings for Integer properties.
            Assert.Equal(15, JsonSafeConvert.FromSchemaType(new JValue("15"), new JSchema { Type = JSchemaType.Integer }, typeof(int), "F"));
            // A JSON null becomes DBNull. A non-numeric string against a number schema throws
            // BaseException rather than yielding a default.
            Assert.Equal(DBNull.Value, JsonSafeConvert.FromSchemaType(JValue.CreateNull(), new JSchema { Type = JSchemaType.Integer }, typeof(int), "F"));
            Assert.Throws<BaseException>(() => JsonSafeConvert.FromSchemaType(new JValue("x"), new JSchema { Type = JSchemaType.Number }, typeof(decimal), "F"));
        }
    }
}
