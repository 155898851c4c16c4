/*
 * LiteDB record keyed by Id, holding a mac string and a BsonDocument payload.
 */
using LiteDB;

namespace SymeTo
{
	class SessionEntity
	{
		public int Id { get; set; }
		public string mac { get; set; }
		public BsonDocument bson { get; set; }
	}
}
