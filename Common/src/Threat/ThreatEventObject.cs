/*
 * Records threat events in a local SQLite file through a LINQ to SQL mapping of the ThreatEvent
 * table. A caller fills in a new object and calls AddNewThreat to insert it. GetAllThreatObjects
 * and GetAllNotProcessedThreatObjects read rows back as objects no longer tied to a context.
 * UpdateThreatObject copies an object's descriptive and status fields onto the stored row that has
 * the same ThreatEventID. Every database method opens and disposes its own context and turns any
 * exception into a null or false result.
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

namespace Common.Threat
{
    /// <summary>
    /// main is SQLite's name for the primary database, so this names the ThreatEvent table created
    /// by CheckIfTableExist.
    /// </summary>
    [Table(Name = "main.ThreatEvent")]
    public class ThreatEventObject : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// This is the same text as the process record connection string, so both tables live in
        /// one database file.
        /// </summary>
        private const string DBConnectionString = "Data Source=|DataDirectory|senagent.sqlite;Version=3;Pooling=True;Max Pool Size=100;Cache Size=3000;FailIfMissing=False;UTF8Encoding=True;Compress=True;";

        #region Database Entries
        /// <summary>
        /// Backing field for the generated key. It is 0 on a new object, and UpdateThreatObject
        /// finds the stored row by it.
        /// </summary>
        private int _threatEventID;
        private DateTime? _timestamp;
        private int? _threatType;
        private int? _fileType;
        private int? _sourceType;
        private string _fileName;
        private string _threatDesc;
        private string _sourceDesc;
        private bool? _isProcessed;
        private int? _isMitigated;
        private int? _alertType;
        private int? _score;
        private int? _procId;
        private string _procFilePath;
        private string _procName;
        private string _procHash;
        #endregion

        /// <summary>
        /// It has no Column attribute, so the mapping neither stores nor loads it. It exists only
        /// on the object in memory and is null on objects read from the table.
        /// </summary>
        public Notification NotificationObject { get; set; }

        /// <summary>
        /// Used both by callers building a new event and by LINQ to SQL when it creates objects
        /// from rows.
        /// </summary>
        public ThreatEventObject() { }

        /// <summary>
        /// The four Proc columns are written on insert, but UpdateThreatObject never copies them,
        /// so they keep the values they were first stored with.
        /// </summary>
        [Column(Storage = "_procId", Name = "ProcId", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? ProcId
        {
            get { return this._procId; }

            set
            {
                // An equal value returns early without events, so assigning the same value again
                // does not mark the row as changed.
                if ((this._procId != value))
                {
                    this.SendPropertyChanging();
                    this._procId = value;
                    this.SendPropertyChanged("ProcId");
                }
            }
        }
        [Column(Storage = "_procFilePath", Name = "ProcFilePath", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string ProcFilePath
        {
            get { return this._procFilePath; }

            set
            {
                if ((this._procFilePath != value))
                {
                    this.SendPropertyChanging();
                    this._procFilePath = value;
                    this.SendPropertyChanged("ProcFilePath");
                }
            }
        }
        [Column(Storage = "_procName", Name = "ProcName", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string ProcName
        {
            get { return this._procName; }

            set
            {
                if ((this._procName != value))
                {
                    this.SendPropertyChanging();
                    this._procName = value;
                    this.SendPropertyChanged("ProcName");
                }
            }
        }
        [Column(Storage = "_procHash", Name = "ProcHash", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string ProcHash
        {
            get { return this._procHash; }
            set
            {
                if ((this._procHash != value))
                {
                    this.SendPropertyChanging();
                    this._procHash = value;
                    this.SendPropertyChanged("ProcHash");
                }
            }
        }
        /// <summary>
        /// UpdateThreatObject reads this and the other nullable numeric and time fields through
        /// .Value, so each must hold a value before an update.
        /// </summary>
        [Column(Storage = "_alertType", Name = "AlertType", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? AlertType
        {
            get { return this._alertType; }

            set
            {
                if ((this._alertType != value))
                {
                    this.SendPropertyChanging();
                    this._alertType = value;
                    this.SendPropertyChanged("AlertType");
                }
            }
        }
        /// <summary>
        /// UpdateThreatObject copies this as it is, so a null here clears the stored file name.
        /// </summary>
        [Column(Storage = "_fileName", Name = "FileName", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string FileName
        {
            get { return this._fileName; }

            set
            {
                if ((this._fileName != value))
                {
                    this.SendPropertyChanging();
                    this._fileName = value;
                    this.SendPropertyChanged("FileName");
                }
            }
        }
        [Column(Storage = "_fileType", Name = "FileType", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? FileType
        {
            get { return this._fileType; }

            set
            {
                if ((this._fileType != value))
                {
                    this.SendPropertyChanging();
                    this._fileType = value;
                    this.SendPropertyChanged("FileType");
                }
            }
        }
        /// <summary>
        /// An INTEGER column rather than a BOOL, so it can hold more than two states. It is copied
        /// unchanged on update.
        /// </summary>
        [Column(Storage = "_isMitigated", Name = "IsMitigated", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? IsMitigated
        {
            get { return this._isMitigated; }

            set
            {
                if ((this._isMitigated != value))
                {
                    this.SendPropertyChanging();
                    this._isMitigated = value;
                    this.SendPropertyChanged("IsMitigated");
                }
            }
        }
        /// <summary>
        /// Nullable in both the class and the table, and the table gives no default, so an event
        /// inserted without this set stores NULL.
        /// </summary>
        [Column(Storage = "_isProcessed", Name = "IsProcessed", DbType = "BOOL", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public bool? IsProcessed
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
        [Column(Storage = "_score", Name = "Score", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? Score
        {
            get { return this._score; }

            set
            {
                if ((this._score != value))
                {
                    this.SendPropertyChanging();
                    this._score = value;
                    this.SendPropertyChanged("Score");
                }
            }
        }
        [Column(Storage = "_sourceDesc", Name = "SourceDesc", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string SourceDesc
        {
            get { return this._sourceDesc; }

            set
            {
                if ((this._sourceDesc != value))
                {
                    this.SendPropertyChanging();
                    this._sourceDesc = value;
                    this.SendPropertyChanged("SourceDesc");
                }
            }
        }
        [Column(Storage = "_sourceType", Name = "SourceType", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? SourceType
        {
            get { return this._sourceType; }

            set
            {
                if ((this._sourceType != value))
                {
                    this.SendPropertyChanging();
                    this._sourceType = value;
                    this.SendPropertyChanged("SourceType");
                }
            }
        }
        [Column(Storage = "_threatDesc", Name = "ThreatDesc", DbType = "TEXT", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public string ThreatDesc
        {
            get { return this._threatDesc; }

            set
            {
                if ((this._threatDesc != value))
                {
                    this.SendPropertyChanging();
                    this._threatDesc = value;
                    this.SendPropertyChanged("ThreatDesc");
                }
            }
        }
        /// <summary>
        /// The table declares this key AUTOINCREMENT, so SQLite assigns it and the insert does not
        /// supply it.
        /// </summary>
        [Column(Storage = "_threatEventID", Name = "ThreatEventID", DbType = "INTEGER", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = System.Data.Linq.Mapping.AutoSync.Never, CanBeNull = false)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int ThreatEventID
        {
            get
            {
                return this._threatEventID;
            }
            set
            {
                if ((this._threatEventID != value))
                {
                    this.SendPropertyChanging();
                    this._threatEventID = value;
                    this.SendPropertyChanged("ThreatEventID");
                }
            }
        }

        [Column(Storage = "_threatType", Name = "ThreatType", DbType = "INTEGER", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public int? ThreatType
        {
            get
            {
                return this._threatType;
            }
            set
            {
                if ((this._threatType != value))
                {
                    this.SendPropertyChanging();
                    this._threatType = value;
                    this.SendPropertyChanged("ThreatType");
                }
            }
        }
        [Column(Storage = "_timestamp", Name = "TimeStamp", DbType = "DATETIME", AutoSync = System.Data.Linq.Mapping.AutoSync.Never)]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public DateTime? TimeStamp
        {
            get
            {
                return this._timestamp;
            }
            set
            {
                if ((this._timestamp != value))
                {
                    this.SendPropertyChanging();
                    this._timestamp = value;
                    this.SendPropertyChanged("TimeStamp");
                }
            }
        }
        #region events
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

#endregion
        /// <summary>
        /// The event is read into a local before the null test, so a concurrent unsubscribe cannot
        /// leave a null delegate to call. Every call reuses one args object whose property name is
        /// empty.
        /// </summary>
        protected virtual void SendPropertyChanging() { PropertyChangingEventHandler handler = PropertyChanging; if (handler != null) handler.Invoke(this, emptyChangingEventArgs); }
        /// <summary>
        /// Unlike the changing event, this passes the real property name, so listeners can tell
        /// which field changed.
        /// </summary>
        protected virtual void SendPropertyChanged(string propertyName) { PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        /// <summary>
        /// One shared instance is enough because its empty name never changes.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        /// <summary>
        /// Runs before each read and insert so that a fresh database file gets its table, while an
        /// existing table and its rows stay untouched. The column layout must stay in line with the
        /// Column attributes above, because the mapping neither creates nor alters tables.
        /// </summary>
        private static void CheckIfTableExist(Database db)
        {
            // Some names here differ in case from the Column attributes, such as ThreatEventId
            // against ThreatEventID and Timestamp against TimeStamp. SQLite ignores case in
            // identifiers, so they refer to the same columns.
            db.ExecuteCommand(
                "CREATE TABLE if not exists 'ThreatEvent' ('ThreatEventId' INTEGER PRIMARY KEY  AUTOINCREMENT  NOT NULL  UNIQUE , 'Timestamp' DATETIME, 'ThreatType' INTEGER, 'FileType' INTEGER, 'SourceType' INTEGER, 'FileName' TEXT, 'ThreatDesc' TEXT, 'SourceDesc' TEXT, 'IsProcessed' BOOL, 'IsMitigated' INTEGER, 'AlertType' INTEGER, 'Score' INTEGER, 'ProcId' INTEGER, 'ProcFilePath' TEXT, 'ProcName' TEXT, 'ProcHash' TEXT)");
        }

        #region static Get
        /// <summary>
        /// Loads every row into memory with no filter or order. Any failure returns null rather
        /// than an empty sequence.
        /// </summary>
        public static IQueryable<ThreatEventObject> GetAllThreatObjects()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    CheckIfTableExist(db);
                    // Read before the context is disposed at the end of the using block.
                    return (from b in db.ThreatEvent select b).ToList().AsQueryable();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        public static IQueryable<ThreatEventObject> GetAllNotProcessedThreatObjects()
        {
            try
            {


                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    CheckIfTableExist(db);
                    // The comparison runs as an SQL equality test, and NULL never equals false, so
                    // events stored with a NULL IsProcessed are left out of this list.
                    return (from b in db.ThreatEvent where b.IsProcessed == false select b).ToList().AsQueryable();
                }
            }
            catch (Exception)
            {
                // Null means the read failed; an empty sequence means there are no unprocessed
                // rows.
                return null;
            }
        }
        
        #endregion
        /// <summary>
        /// Inserts this object as a new row and returns false if opening the file, creating the
        /// table or submitting throws.
        /// </summary>
        public bool AddNewThreat()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    CheckIfTableExist(db);
                    // The context starts tracking this object here but is disposed right after, so
                    // later changes to the object are saved only through UpdateThreatObject.
                    db.ThreatEvent.InsertOnSubmit(this);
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
        /// Loads the stored row with this ThreatEventID and overwrites its file name, descriptions,
        /// time stamp, type codes, alert, mitigation, score and processed fields. It returns false
        /// when no row or several rows match, or when anything throws. Unlike the read and insert
        /// methods it does not ensure the table, so on a fresh file it returns false.
        /// </summary>
        public bool UpdateThreatObject()
        {
            try
            {
                using (Database db = new Database(new System.Data.SQLite.SQLiteConnection(DBConnectionString)))
                {
                    var SelectQuery = from b in db.ThreatEvent where b.ThreatEventID == this.ThreatEventID select b;
                    // Each Count call runs the query. Together they reject zero matches and
                    // duplicate matches before First is used.
                    if (SelectQuery.Count().Equals(0) || SelectQuery.Count() > 1)
                        return false;
                    // Edits go onto this tracked copy, not onto this object, because only the copy
                    // belongs to the context that submits.
                    ThreatEventObject ThreatObject = SelectQuery.First();
                    if (ThreatObject != null)
                    {
                        ThreatObject.FileName = this.FileName;
                        ThreatObject.ThreatDesc = this.ThreatDesc;
                        ThreatObject.SourceDesc = this.SourceDesc;
                        // .Value throws when a nullable is empty, and the outer catch turns that
                        // into false. For example, with Score null the earlier fields are already
                        // set on the tracked copy, but the throw at Score skips SubmitChanges, so
                        // the row stays unchanged.
                        ThreatObject.TimeStamp = this.TimeStamp.Value;
                        ThreatObject.FileType = this.FileType.Value;
                        ThreatObject.SourceType = this.SourceType.Value;
                        ThreatObject.ThreatType = this.ThreatType.Value;
                        ThreatObject.AlertType = this.AlertType.Value;
                        ThreatObject.IsMitigated = this.IsMitigated.Value;
                        ThreatObject.Score = this.Score.Value;
                        ThreatObject.IsProcessed = this.IsProcessed.Value;
                    }
                    try
                    {
                        // Only properties whose values differed raised change events, so copying
                        // identical values leaves this row with nothing to write.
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

        /// <summary>
        /// ProcFilePath and ThreatDesc are made null-safe and have their braces swapped for
        /// brackets, so a path such as C:\a{1}\b prints as C:\a[1]\b. The other strings print
        /// unchanged, and empty nullable values print as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ThreatEventObject - AlertType:{0}, FileName: {1}, FileType: {2}, IsMitigated: {3}, IsProcessed: {4}, ProcFilePath: {5}, ProcHash: {6}, ProcId: {7}, ProcName: {8}, Score: {9}, SourceDesc: {10}, SourceType: {11}, ThreatDesc: {12}, ThreatEventID: {13}, ThreatType: {14}, TimeStamp: {15}",
                AlertType.ToString(), FileName, FileType.ToString(), IsMitigated.ToString(), IsProcessed.ToString(), (ProcFilePath ?? string.Empty).Replace("{", "[").Replace("}", "]"), ProcHash, ProcId.ToString(), ProcName, Score.ToString(), SourceDesc, SourceType.ToString(), (ThreatDesc ?? string.Empty).Replace("{", "[").Replace("}", "]"), ThreatEventID.ToString(), ThreatType.ToString(), TimeStamp.ToString());
        }
    }
}
