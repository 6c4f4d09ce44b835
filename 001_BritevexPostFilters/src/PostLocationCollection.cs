/*
 * Holds the post locations registered for one filter, keyed by location id, each a
 * PostLocationRecord carrying its parameters. Load reads the location rows first. Then, for each
 * stored location, it reads the parameters, taking the location's own value where one exists and
 * the filter's default otherwise, and converts each value by its declared type. Any failure during
 * loading is wrapped in an InternalException that names the tables read.
 */
namespace Britevex.Post.Filters
{
    using System;
    using Britevex.Core;
    using Britevex.Objects;
    using Britevex.Server.Database;
    using System.Collections;
    using Oracle.ManagedDataAccess.Client;

    public sealed class PostLocationCollection : Hashtable
    {
        public PostLocationCollection()
        {
        }

        /// <summary>
        /// Throws a BaseException for an id that Load did not store, so callers never get null for
        /// an unknown location.
        /// </summary>
        public PostLocationRecord this[int key]
        {
            get
            {
                if (!base.ContainsKey(key))
                {                    
                    throw new BaseException(String.Format("База данных (код «{0}») не зарегистрирована для данного фильтра", key));
                }
                return (PostLocationRecord) base[key];
            }
        }

        /// <summary>
        /// Does not clear the table, so a second call overwrites rows with the same ids and keeps
        /// the rest. Parameters are read only after every location row, since LoadFiltersParameters
        /// walks the stored keys.
        /// </summary>
        public void Load(OracleTransConn connection, string filterId)
        {
            const string sql = @"Select ID, Title, InDir, OutDir, Commentary from Zentemex.SVPostLocations where MsgFormat=:pFilterID";
            try
            {
                using (OracleSafeCommand command = connection.CreateCommand(sql))
                {
                    command.Parameters.Add("pFilterID", OracleDbType.Varchar2).Value = filterId;
                    using (var reader = command.ExecuteSafeReader())
                    {
                        while (reader.Read())
                        {
                            PostLocationRecord record = new PostLocationRecord(
                                reader.GetString(1), reader.GetString(2),
                                reader.GetString(3), reader.GetString(4));
                            // A repeated ID replaces the earlier record.
                            base[reader.GetInt(0)] = record;
                        }    
                    }
                }
                LoadFiltersParameters(connection, filterId);
            }
            catch (Exception x)
            {
                throw new InternalException(String.Format("Ошибка чтения описания фильтра «{0}» из таблиц SMPostLocations, SSPostFiltersParam, SMPostFiltersParamLoc", filterId), x);
            }
        }

        /// <summary>
        /// The Oracle (+) outer join yields every parameter defined for the filter, with the
        /// location's own row where there is one. When the location has no row, its ParamID is null
        /// and the default's ID and value are used. A null value in either case becomes an empty
        /// string.
        /// </summary>
        private void LoadFiltersParameters(OracleTransConn connection, string filterId)
        {
            const string sql =
@"Select L.ParamID, L.ParamValue, P.ParamID as DefID, P.ParamValue as DefValue, P.ParamType 
    from Zentemex.SMPostFiltersParamLoc L, Zentemex.SSPostFiltersParam P
where L.ParamID(+)=P.ParamID and L.LocID(+)=:pLocID and P.FilterID=:pFilterID";
            using (OracleSafeCommand command = connection.CreateCommand(sql))
            {
                // Only records change inside the loop, never the table itself, so enumerating the
                // keys stays valid.
                foreach (int key in base.Keys)
                {
                    command.Parameters.Add("pLocID", OracleDbType.Decimal).Value = key;
                    command.Parameters.Add("pFilterID", OracleDbType.Varchar2).Value = filterId;
                    using (var reader = command.ExecuteSafeReader())
                    {
                        while (reader.Read())
                        {
                            PostLocationRecord record = this[key];
                            string name, value;
                            if (reader.IsDBNull(0))
                            {
                                name = reader.GetString(2);
                                value = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                            }
                            else
                            {
                                name = reader.GetString(0);
                                value = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            }
                            // An Integer parameter whose value is empty or not numeric makes
                            // Convert.ToInt32 throw, and an unlisted type throws in the default
                            // branch; Load wraps both in its InternalException.
                            var parameterType = (PostParameterType)reader.GetInt(4);
                            switch (parameterType)
                            {
                                case PostParameterType.Boolean:
                                    record.AddParameter(name, Safe.ToBool(value));
                                    break;
                                case PostParameterType.Integer:
                                    record.AddParameter(name, Convert.ToInt32(value));
                                    break;
                                case PostParameterType.Path:
                                case PostParameterType.String:
                                case PostParameterType.ReadOnly:
                                    record.AddParameter(name, value);
                                    break;
                                default:
                                    throw new InvalidOperationException(String.Format("Неподдерживаемый тип «{1}» параметра «{2}» фильтра «{0}»", filterId, parameterType, name));
                            }
                        }
                    }
                    // Needed because the same command, with its two Add calls, is reused for the
                    // next location; otherwise the bindings would pile up.
                    command.Parameters.Clear(); 
                }
            }
        }
    }
}
