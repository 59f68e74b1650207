/*
 * Two LiteDBConfig subtypes that only forward a password and mapper; as separate types they select
 * separate options, as IEnvOption<InfoLiteDBConfig> does.
 */
using CoreLib.Configurations;

using LiteDB;

namespace ValmeTor.Configurations
{
    internal class InfoLiteDBConfig : LiteDBConfig
    {
        public InfoLiteDBConfig(string password, BsonMapper bsonMapper) : base(password, bsonMapper)
        {
        }
    }

    internal class ArchiveDataLiteDBConfig : LiteDBConfig
    {
        public ArchiveDataLiteDBConfig(string password, BsonMapper bsonMapper) : base(password, bsonMapper)
        {
        }
    }
}
