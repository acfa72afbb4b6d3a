/*
 * Keeps process records in a local SQLite file through a LINQ to SQL mapping and tracks whether
 * each one has been handled. A record is built from a CommandObject or a Proc by copying the four
 * proc fields and is stored in batches by SaveAllNotProcessed. GetAllNotProcessed reads back the
 * rows whose isProcessed is false. SetAllAsProcessed then flips all of them at once, or Update
 * writes back the flag of one object by its id. Each database method opens and disposes its own
 * context, and any exception becomes a null or false result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using static Common.Agent.AgentEvents;
using Common.Command;
namespace Common.Process
{
    /// <summary>
    /// main is SQLite's name for the primary database, so this is the same ProcessObject table that
    /// CheckIfTableExist creates.
    /// </summary>
    [Table(Name = "main.ProcessObject")]
    public class ProcessObject : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Shared by every method here. FailIfMissing=False lets the first open create the database
        /// file, which is why reads and inserts first make sure the table exists.
        /// </summary>
        private const string DBConnectionString = "Data Source=|DataDirectory|senagent.sqlite;Version=3;Pooling=True;Max Pool Size=100;Cache Size=3000;FailIfMissing=False;UTF8Encoding=True;Compress=True;";

        #region db
        private int _processObjectID;
        private bool _isProcessed;
        private string _procFilePath;
        private string _procHash;
        private int? _procId;
        private string _procName;
        #endregion db

        #region ctor
        #region blank
        /// <summary>
        /// LINQ to SQL needs this parameterless constructor to create entities when it reads rows.
        /// </summary>
        public ProcessObject() { }
        #endregion blank
        #region command_object

        /// <summary>
        /// Copies the four process fields and leaves the id at 0, since the database assigns keys.
        /// No change events are heard yet, because nothing can have subscribed to them.
        /// </summary>
        public ProcessObject(CommandObject co, bool processed)
        {
            this.proc_hash = co.proc_hash;
            this.proc_id = co.proc_id;
            this.proc_name = co.proc_name;
            this.proc_file_path = co.proc_file_path;
            this.IsProcessed = processed;
        }
        #endregion command_object
        #region Proc_Struct

        /// <summary>
        /// Does the same copy as the CommandObject overload, but new records default to not
        /// processed, which is the state GetAllNotProcessed selects.
        /// </summary>
        public ProcessObject(Proc proc_struct, bool processed = false)
        {
            this.proc_hash = proc_struct.proc_hash;
            this.proc_id = proc_struct.proc_id;
            this.proc_name = proc_struct.proc_name;
            this.proc_file_path = proc_struct.proc_file_path;
            this.IsProcessed = processed;
        }
        #endregion Proc_Struct
        #endregion ctor

        /// <summary>
        /// ProcessObject_id is declared INTEGER PRIMARY KEY in the table, so SQLite fills it on
        /// insert. Update finds rows by this value, so it needs an object whose id came from a
        /// read.
        /// </summary>
        [Column(Storage = "_processObjectID", Name = "ProcessObject_id", DbType = "INTEGER", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = System.Data.Linq.Mapping.AutoSync.Never, CanBeNull = false)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int ProcessObjectID
        {
            get
            {
                return this._processObjectID;
            }
            set
            {
                // Assigning an equal value does nothing and raises no events. Changing fires
                // before the store, so a listening change tracker can record the old value, and
                // Changed fires after it.
                if ((this._processObjectID != value))
                {
                    this.SendPropertyChanging();
                    this._processObjectID = value;
                    this.SendPropertyChanged("ProcessObjectID");
                }
            }
        }
        /// <summary>
        /// This is the only column that Update copies back to the stored row. In the table it is
        /// NOT NULL with a default of 0.
        /// </summary>
        [Column(Storage = "_isProcessed", Name = "isProcessed", DbType = "BOOL", AutoSync = System.Data.Linq.Mapping.AutoSync.Never, CanBeNull = false)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public bool IsProcessed
        {
            get { return this._isProcessed; }

            set
            {
                if ((this._isProcessed != value))
                {
                    this.SendPropertyChanging();
                    this._isProcessed = value;
                    this.SendPropertyChanged("IsProcessed");
                }
            }
        }
        [Column(Storage = "_procFilePath", Name = "proc_file_path", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string proc_file_path
        {
            get { return this._procFilePath; }

            set
            {
                if ((this._procFilePath != value))
                {
                    this.SendPropertyChanging();
                    this._procFilePath = value;
                    this.SendPropertyChanged("proc_file_path");
                }
            }
        }
        [Column(Storage = "_procHash", Name = "proc_hash", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string proc_hash
        {
            get { return this._procHash; }

            set
            {
                if ((this._procHash != value))
                {
                    this.SendPropertyChanging();
                    this._procHash = value;
                    this.SendPropertyChanged("proc_hash");
                }
            }
        }
        /// <summary>
        /// Nullable, so a record with no process id stores NULL, and ToString prints it as empty
        /// text.
        /// </summary>
        [Column(Storage = "_procId", Name = "proc_id", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? proc_id
        {
            get { return this._procId; }

            set
            {
                if ((this._procId != value))
                {
                    this.SendPropertyChanging();
                    this._procId = value;
                    this.SendPropertyChanged("proc_id");
                }
            }
        }
        [Column(Storage = "_procName", Name = "proc_name", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string proc_name
        {
            get { return this._procName; }
            set
            {
                if ((this._procName != value))
                {
                    this.SendPropertyChanging();
                    this._procName = value;
                    this.SendPropertyChanged("proc_name");
                }
            }
        }

        #region events
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

#endregion
        /// <summary>
        /// The event is read into a local before the null test, so an unsubscribe between the test
        /// and the call cannot leave a null delegate to invoke. Every call shares one args object
        /// with an empty property name.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            PropertyChangingEventHandler handler = PropertyChanging;
            if (handler != null)
                handler.Invoke(this, emptyChangingEventArgs);
        }
        protected virtual void SendPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        /// <summary>
        /// On a fresh file this creates the table; an existing table and its rows are left as they
        /// are. Rows inserted without isProcessed get 0 and count as not processed.
        /// </summary>
        private static void CheckIfTableExist(Database db)
        {
            db.ExecuteCommand(
                "CREATE TABLE if not exists 'ProcessObject' ('proc_hash' TEXT,'proc_name' TEXT,'proc_file_path' TEXT,'proc_id' INTEGER,'ProcessObject_id' INTEGER PRIMARY KEY  NOT NULL ,'isProcessed' BOOL NOT NULL  DEFAULT 0 )");
        }


        #region static Get
        public static IQueryable<ProcessObject> GetAllNotProcessed()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    // Ensuring the table first means a query on a new file returns an empty list
                    // instead of failing.
                    CheckIfTableExist(db);
                    // Read before the context is disposed at the end of the using block.
                    return (from b in db.ProcessObject where b.IsProcessed == false select b).ToList().AsQueryable();
                }
            }
            catch (Exception)
            {
                // Any failure, including failing to open the file, gives null rather than an empty
                // result, so callers must test for null.
                return null;
            }
        }
        #endregion
        #region static Save
        /// <summary>
        /// Queues every object and writes them all with one SubmitChanges call, each with whatever
        /// IsProcessed it already holds. An empty list submits nothing and returns true; a null
        /// list throws inside the try and returns false.
        /// </summary>
        public static bool SaveAllNotProcessed(List<ProcessObject> ProcessBatch)
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    CheckIfTableExist(db);
                    foreach (ProcessObject s in ProcessBatch)
                    {
                        db.ProcessObject.InsertOnSubmit(s);
                    }
                    db.SubmitChanges();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Marks all unprocessed rows in one SQL statement without loading them. It does not ensure
        /// the table first, so on a fresh file the statement fails and the method returns false.
        /// </summary>
        public static bool SetAllAsProcessed()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    db.ExecuteCommand("update ProcessObject set isProcessed=1 where isProcessed=0;");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion static Save

        #region object Update
        /// <summary>
        /// Writes only this object's IsProcessed to the row with the same ProcessObjectID and
        /// leaves every other column as stored. It returns false when no row or more than one row
        /// matches, or when anything throws.
        /// </summary>
        public bool Update()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {

                    var SelectQuery = from b in db.ProcessObject where b.ProcessObjectID == this.ProcessObjectID select b;
                    // Each Count call runs the query again. For example, an object with id 7 and
                    // IsProcessed true finds row 7, copies true across and returns true, while an
                    // id with no row returns false.
                    if (SelectQuery.Count().Equals(0) || SelectQuery.Count() > 1)
                        return false;
                    // The row returned here is the one this context tracks, so the change must be
                    // made on it; this object itself is not attached and its values would not be
                    // submitted.
                    ProcessObject pObject = SelectQuery.First();
                    if (pObject != null)
                    {
                        pObject.IsProcessed = this.IsProcessed;
                    }
                    try
                    {
                        db.SubmitChanges();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion object Update
        public override string ToString()
        {
            // Nullable ToString gives empty text when there is no value, so a missing proc_id
            // prints nothing after "ProcId: ".
            return string.Format("ProcessObject - ProcessObjectID: {0}, IsProcessed: {1}, ProcFilePath: {2}, ProcHash: {3}, ProcId: {4}, ProcName: {5}", ProcessObjectID.ToString(), IsProcessed.ToString(), proc_file_path, proc_hash, proc_id.ToString(), proc_name);
        }
    }
}
