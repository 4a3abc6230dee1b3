// Stand-in for SQL Server Management Objects (SMO) and the SQL Server behind it, for machines where
// no SQL Server runs. Server NAME is the folder /NAME: /NAME/master.xml lists its SQL logins and
// databases, and its sub-folders C$, D$, ... are the server's drives. Only the members SQLDBRestore calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        public string ServerInstance { get; private set; }
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private readonly ServerConnection _connection;
        private DatabaseCollection _databases;

        public Server(ServerConnection connection)
        {
            _connection = connection;
        }

        public string Name
        {
            get { return _connection.ServerInstance; }
        }

        /// <summary>
        /// Connects on first use: reads master.xml, checks the SQL login, then lists the databases.
        /// </summary>
        public DatabaseCollection Databases
        {
            get { return _databases ?? (_databases = Connect()); }
        }

        private DatabaseCollection Connect()
        {
            var masterFile = Path.Combine("/" + Name, "master.xml");
            if (!File.Exists(masterFile))
            {
                throw new Exception(string.Format("Failed to connect to server {0}.", Name));
            }
            var master = XDocument.Load(masterFile).Root;
            if (!master.Elements("login").Any(l => (string)l.Attribute("name") == _connection.Login &&
                                                   (string)l.Attribute("password") == _connection.Password))
            {
                throw new Exception(string.Format("Login failed for user '{0}'.", _connection.Login));
            }
            var databases = new DatabaseCollection();
            databases.AddRange(master.Elements("database").Select(d => new Database(d)));
            return databases;
        }

        /// <summary>
        /// A path as the server sees it, X:\dir\file, as the file on this machine: /NAME/X$/dir/file.
        /// </summary>
        internal string LocalPath(string serverPath)
        {
            return "/" + Name + "/" + serverPath[0] + "$" + serverPath.Substring(2).Replace('\\', '/');
        }
    }

    public class DatabaseCollection : List<Database>
    {
        /// <summary>
        /// Null for an unknown name, as in SMO.
        /// </summary>
        public Database this[string name]
        {
            get { return Find(d => d.Name == name); }
        }
    }

    public class Database
    {
        internal Database(XElement database)
        {
            Name = (string)database.Attribute("name");
            FileGroups = new FileGroupCollection();
            FileGroups.AddRange(database.Elements("filegroup").Select(g => new FileGroup(g)));
            LogFiles = new LogFileCollection();
            LogFiles.AddRange(database.Elements("logfile").Select(f => new LogFile(f)));
        }

        public string Name { get; private set; }
        public FileGroupCollection FileGroups { get; private set; }
        public LogFileCollection LogFiles { get; private set; }
    }

    public class FileGroupCollection : List<FileGroup>
    {
    }

    public class FileGroup
    {
        internal FileGroup(XElement fileGroup)
        {
            Files = new DataFileCollection();
            Files.AddRange(fileGroup.Elements("file").Select(f => new DataFile(f)));
        }

        public DataFileCollection Files { get; private set; }
    }

    public class DataFileCollection : List<DataFile>
    {
    }

    public abstract class DatabaseFile
    {
        internal DatabaseFile(XElement file)
        {
            Name = (string)file.Attribute("name");
            FileName = (string)file.Attribute("filename");
        }

        public string Name { get; private set; }
        public string FileName { get; private set; }
    }

    public class DataFile : DatabaseFile
    {
        internal DataFile(XElement file) : base(file)
        {
        }
    }

    public class LogFileCollection : List<LogFile>
    {
    }

    public class LogFile : DatabaseFile
    {
        internal LogFile(XElement file) : base(file)
        {
        }
    }

    public enum DeviceType
    {
        File
    }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }
        public DeviceType DeviceType { get; private set; }
    }

    public class BackupDeviceList : List<BackupDeviceItem>
    {
        public void AddDevice(string name, DeviceType deviceType)
        {
            Add(new BackupDeviceItem(name, deviceType));
        }
    }

    public class Restore
    {
        public Restore()
        {
            Devices = new BackupDeviceList();
        }

        public BackupDeviceList Devices { get; private set; }

        /// <summary>
        /// The backup sets on the device, read through the server. A stand-in backup file holds one
        /// set a line: its BackupName, a tab, its BackupStartDate. A missing device throws.
        /// </summary>
        public DataTable ReadBackupHeader(Server srv)
        {
            var header = new DataTable("BackupHeader");
            header.Columns.Add("BackupName", typeof(string));
            header.Columns.Add("Position", typeof(short));
            header.Columns.Add("BackupStartDate", typeof(DateTime));
            var sets = File.ReadAllLines(srv.LocalPath(Devices[0].Name));
            for (var i = 0; i < sets.Length; i++)
            {
                var set = sets[i].Split('\t');
                header.Rows.Add(set[0], (short)(i + 1), DateTime.Parse(set[1], CultureInfo.InvariantCulture));
            }
            return header;
        }
    }
}
