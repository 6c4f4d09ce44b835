/*
 * Holds the outcome of one reply, with the referenced object, its result, two timestamps and three
 * text fields, all in read-only fields set once by the constructor.
 */
using System;
using Britevex.Core;

namespace Britevex.Post.Filters.Utd
{
	internal class ApperakData
	{
		public readonly SupermagObject Id;
		public readonly ApperakResult Result;
		public readonly DateTime CreatedAt;
		public readonly DateTime SendDattim;
		public readonly string EdoId;
		public readonly string ClientGln;
		public readonly string ErrorText;

		public ApperakData(SupermagObject id, ApperakResult result, DateTime createdAt, DateTime sendDattim, string edoId, string clientGln, string errorText)
		{
			Id = id;
			Result = result;
			CreatedAt = createdAt;
			SendDattim = sendDattim;
			// Null strings become empty, so readers of EdoId, ClientGln and ErrorText never need a
			// null check.
			EdoId = edoId ?? String.Empty;
			ClientGln = clientGln ?? String.Empty;
			ErrorText = errorText ?? String.Empty;
		}
	}
}
