/*
 * Holds LiteDB settings (folder, file name, password, mapper and version), supplied through the
 * constructor and init-only properties.
 */
using CoreLib.DataStorage;
using LiteDB;
using System.IO;

namespace CoreLib.Configurations
{
    public class LiteDBConfig
    {
        /// <summary>
        /// Stays "." unless DataBaseDir is set in an object initializer.
        /// </summary>
        private string dataBaseDir = ".";
        protected string fileName;


        public LiteDBConfig(string password, BsonMapper bsonMapper = null)
        {
            Password = password;
            BsonMapper = bsonMapper;
        }

        public string DataBaseDir
        {
            get
            {
                return this.dataBaseDir;
            }
            // Setting the property creates folders: for example, "App" yields
            // CommonApplicationData/App/data, which is created if it is absent.
            init
            {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create);
                this.dataBaseDir = Path.Combine(basePath, value, "data");
                if (!Directory.Exists(dataBaseDir))
                {
                    Directory.CreateDirectory(dataBaseDir);
                }
                Directory.CreateDirectory(this.dataBaseDir);
            }
        }
        public string Password { get; init; }
        public string FileName
        {
            get { return fileName; }
            init
            {
                this.fileName = value;
            }
        }

        public BsonMapper BsonMapper { get; init; }

        public int Version { get; init; } = 0;


        internal bool UpdateDatabaseInfo()
        {
            return OnCheckDatabaseInfo();
        }

        /// <summary>
        /// Virtual, so a subclass can supply its own check; the base returns false, and
        /// UpdateDatabaseInfo relays the result.
        /// </summary>
        protected virtual bool OnCheckDatabaseInfo()
        {
            return false;
        }
    }
}
