/*
 * A distinct LiteDBConfig subtype that passes its password and BSON mapper unchanged to the base.
 */
using CoreLib.Configurations;

using LiteDB;

namespace ValmeTor.Configurations
{
    internal class DataLiteDBConfig : LiteDBConfig
    {
        public DataLiteDBConfig(string password, BsonMapper bsonMapper) : base(password, bsonMapper)
        {
        }
    }
}
