/*
 * Stores imaging series in a local SQLite file and reads them back: one row per series with
 * patient and study fields, the serialized `DcmFile` objects of each series as BLOBs, and
 * per-frame annotation text. The public nested `Database` class binds a file path and forwards to
 * the private static methods, which mostly open a short-lived connection per call. Some calls
 * instead take a caller's connection, so several operations can share one transaction. Searches go
 * through `SeriesCriteria`, which turns the set properties into a parameterized WHERE clause.
 * Loads fill a `DataTable` whose `RowChanged` events drive `SeriesLoader` or `DatasetLoader`,
 * which build the result list one row at a time, report progress and stop on cancellation.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Data;
using System.Data.SQLite;

using Themisto.IO;

using System.Threading;

namespace Sycorax.DB
{
    /// <summary>
    /// Groups the table schema, the static data-access routines, the row-to-object helpers and the
    /// nested types that carry data between them; all database work in this class is static and
    /// keyed by the file path or an open connection.
    /// </summary>
    public class LocalDB
    {
        #region internal class
        /// <summary>
        /// Search filter for the series table; every property setter keeps `Flag` in step with
        /// whether that filter is active, and `Where` and `Parameters` both read only `Flag`, so
        /// the SQL text and its parameter list always name the same placeholders.
        /// </summary>
        public class SeriesCriteria
        {
            /// <summary>
            /// Each bit enables exactly one clause in `Where` and one parameter in `Parameters`;
            /// bits combine, so for example 0x01 | 0x08 filters by patient name and a lower
            /// study-date bound together.
            /// </summary>
            [Flags]
            public enum CriteriaFlag
            {
                None = 0x00,
                PatientName = 0x01,
                PatientID = 0x02,
                BirthDay = 0x04,
                StudyDateFrom = 0x08,
                StudyDateTo = 0x10,
                AccessionNumber = 0x20,
                RegistrationDateFrom = 0x40,
                RegistrationDateTo = 0x80,
                SeriesID = 0x0100,
            }
            /// <summary>
            /// Starts at `None`, so a fresh criteria object yields an empty WHERE and matches every
            /// series until some property is assigned.
            /// </summary>
            public CriteriaFlag Flag { get; set; }

            private string patientName;
            /// <summary>
            /// A null or empty name clears the bit rather than matching everything with "%%", so
            /// assigning "" is the way to drop this filter.
            /// </summary>
            public string PatientName
            {
                get { return patientName; }
                set 
                { 
                    patientName = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        Flag = Flag & ~CriteriaFlag.PatientName;
                    }
                    else
                    {
                        Flag = Flag | CriteriaFlag.PatientName;
                    }
                }
            }
            private string patientID;
            /// <summary>
            /// Same rule as the name: an empty or null ID removes the filter, any other text turns
            /// on a substring match.
            /// </summary>
            public string PatientID
            {
                get { return patientID; }
                set 
                { 
                    patientID = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        Flag = Flag & ~CriteriaFlag.PatientID;
                    }
                    else
                    {
                        Flag = Flag | CriteriaFlag.PatientID;
                    }
                }
            }
            private DateTime? birthDate;
            /// <summary>
            /// Nullable date: assigning null removes the exact-match filter, any value adds it.
            /// </summary>
            public DateTime? BirthDate
            {
                get { return birthDate; }
                set 
                { 
                    birthDate = value;
                    if (value.HasValue)
                    {
                        Flag = Flag | CriteriaFlag.BirthDay;
                    }
                    else
                    {
                        Flag = Flag & ~CriteriaFlag.BirthDay;
                    }
                }
            }

            private string accessionNumber;
            public string AccessionNumber
            {
                get { return accessionNumber; }
                set
                {
                    accessionNumber = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        Flag = Flag & ~CriteriaFlag.AccessionNumber;
                    }
                    else
                    {
                        Flag = Flag | CriteriaFlag.AccessionNumber;
                    }
                }
            }
            private DateTime? studyDateFrom;
            /// <summary>
            /// The from and to bounds are independent bits, so either end of the study-date range
            /// can be left open; both comparisons are inclusive (&gt;= and &lt;=).
            /// </summary>
            public DateTime? StudyDateFrom
            {
                get { return studyDateFrom; }
                set
                {
                    studyDateFrom = value;
                    if (value.HasValue)
                    {
                        Flag = Flag | CriteriaFlag.StudyDateFrom;
                    }
                    else
                    {
                        Flag = Flag & ~CriteriaFlag.StudyDateFrom;
                    }
                }
            }
            private DateTime? studyDateTo;
            public DateTime? StudyDateTo
            {
                get { return studyDateTo; }
                set
                {
                    studyDateTo = value;
                    if (value.HasValue)
                    {
                        Flag = Flag | CriteriaFlag.StudyDateTo;
                    }
                    else
                    {
                        Flag = Flag & ~CriteriaFlag.StudyDateTo;
                    }
                }
            }
            private DateTime? registrationDateFrom;
            /// <summary>
            /// Registration-date bounds follow the same open-ended, inclusive scheme as the
            /// study-date bounds.
            /// </summary>
            public DateTime? RegistrationDateFrom
            {
                get { return registrationDateFrom; }
                set
                {
                    registrationDateFrom = value;
                    if (value.HasValue)
                    {
                        Flag = Flag | CriteriaFlag.RegistrationDateFrom;
                    }
                    else
                    {
                        Flag = Flag & ~CriteriaFlag.RegistrationDateFrom;
                    }
                }
            }
            private DateTime? registrationDateTo;
            public DateTime? RegistrationDateTo
            {
                get { return registrationDateTo; }
                set
                {
                    registrationDateTo = value;
                    if (value.HasValue)
                    {
                        Flag = Flag | CriteriaFlag.RegistrationDateTo;
                    }
                    else
                    {
                        Flag = Flag & ~CriteriaFlag.RegistrationDateTo;
                    }
                }
            }

            private int seriesID;
            /// <summary>
            /// The sentinel -1 switches the ID filter off; every other value, including 0, switches
            /// it on, so a criteria object never assigned here has no ID filter even though the
            /// backing field is 0.
            /// </summary>
            public int SeriesID
            {
                get { return seriesID; }
                set
                {
                    seriesID = value;
                    if (seriesID == -1)
                    {
                        Flag = Flag & ~CriteriaFlag.SeriesID;
                    }
                    else
                    {
                        Flag = Flag | CriteriaFlag.SeriesID;
                    }
                }
            }

            public string Where
            {
                get 
                {
                    StringBuilder sb = new StringBuilder();
                    if ((Flag & CriteriaFlag.PatientName) == CriteriaFlag.PatientName)
                    {
                        sb.AppendFormat(@" ( PatientName  LIKE  {0} )  AND ", "@patientName");
                    }
                    if ((Flag & CriteriaFlag.PatientID) == CriteriaFlag.PatientID)
                    {
                        sb.AppendFormat(" (PatientID  LIKE {0} ) AND ", "@patientID");                    
                    }
                    if ((Flag & CriteriaFlag.AccessionNumber) == CriteriaFlag.AccessionNumber)
                    {
                        sb.AppendFormat(" (AccessionNumber LIKE {0}) AND ", "@AccessionNumber");
                    }

                    if ((Flag & CriteriaFlag.SeriesID) == CriteriaFlag.SeriesID)
                    {
                        sb.AppendFormat(" ( Id = {0}) AND ", "@SeriesID");
                    }

                    if ((Flag & CriteriaFlag.BirthDay) == CriteriaFlag.BirthDay)
                    {
                        sb.AppendFormat("BirthDate={0} AND ", "@BirthDate");
                    }
                    if ((Flag & CriteriaFlag.StudyDateFrom) == CriteriaFlag.StudyDateFrom)
                    {
                        sb.AppendFormat("StudyDate >= {0} AND ", "@StudyDateFrom");
                    }
                    if ((Flag & CriteriaFlag.StudyDateTo) == CriteriaFlag.StudyDateTo)
                    {
                        sb.AppendFormat("StudyDate <= {0} AND ", "@StudyDateTo");
                    }
                    if ((Flag & CriteriaFlag.RegistrationDateFrom) == CriteriaFlag.RegistrationDateFrom)
                    {
                        sb.AppendFormat("RegistrationDate >= {0} AND ", "@RegistrationDateFrom");
                    }
                    if ((Flag & CriteriaFlag.RegistrationDateTo) == CriteriaFlag.RegistrationDateTo)
                    {
                        sb.AppendFormat("RegistrationDate <= {0} AND ", "@RegistrationDateTo");
                    }

                    // With no bits set the result is the empty string, and callers test its length
                    // to decide whether to add a WHERE keyword at all.
                    string retValue = string.Empty;
                    if (sb.Length == 0)
                    {
                        retValue = string.Empty;
                    }
                    else
                    {
                        // Every clause ends with "AND " (four characters), so cutting the last
                        // four removes the dangling conjunction and leaves a trailing space.
                        sb.Remove(sb.Length - 4, 4);
                        retValue = sb.ToString();
                    }
                    return retValue;
                }
            }

            /// <summary>
            /// Creates a new list on each read, with one parameter per set bit whose name matches
            /// the placeholder `Where` emits for that bit; the list order differs from the clause
            /// order, which is harmless because SQLite binds by name.
            /// </summary>
            public List<SQLiteParameter> Parameters
            {
                get 
                {
                    List<SQLiteParameter> parameters=new List<SQLiteParameter>();

                    if ((Flag & CriteriaFlag.PatientName) == CriteriaFlag.PatientName)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@patientName", DbType.String);
                        // Wraps the text in % wildcards so LIKE matches it anywhere in the column;
                        // "Tan" becomes "%Tan%" and matches "Tanaka" or "Sutan".
                        parameter.Value = string.Format("%{0}%", PatientName);
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.PatientID) == CriteriaFlag.PatientID)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@patientID", DbType.String);
                        parameter.Value = string.Format("%{0}%", PatientID);
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.SeriesID) == CriteriaFlag.SeriesID)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@SeriesID", DbType.Int32);
                        // The ID is bound as its decimal text, e.g. 42 becomes "42", under an
                        // Int32 type tag.
                        parameter.Value = string.Format("{0}", SeriesID);
                        parameters.Add(parameter);
                    }

                    if ((Flag & CriteriaFlag.AccessionNumber) == CriteriaFlag.AccessionNumber)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@AccessionNumber", DbType.String);
                        parameter.Value = string.Format("%{0}%", AccessionNumber);
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.BirthDay) == CriteriaFlag.BirthDay)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@BirthDate", DbType.DateTime);
                        // The setter only sets this bit when the date has a value, so `.Value` has
                        // one here; the same holds for the other date parameters below.
                        parameter.Value = BirthDate.Value;
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.StudyDateFrom) == CriteriaFlag.StudyDateFrom)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@StudyDateFrom", DbType.DateTime);
                        parameter.Value = StudyDateFrom.Value;
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.StudyDateTo) == CriteriaFlag.StudyDateTo)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@StudyDateTo", DbType.DateTime);
                        parameter.Value = StudyDateTo.Value;
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.RegistrationDateFrom) == CriteriaFlag.RegistrationDateFrom)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@RegistrationDateFrom", DbType.DateTime);
                        parameter.Value = RegistrationDateFrom.Value;
                        parameters.Add(parameter);
                    }
                    if ((Flag & CriteriaFlag.RegistrationDateTo) == CriteriaFlag.RegistrationDateTo)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@RegistrationDateTo", DbType.DateTime);
                        parameter.Value = RegistrationDateTo.Value;
                        parameters.Add(parameter);
                    }
                    return parameters;
                }
            }
        }
        /// <summary>
        /// Plain carrier for one series row; `SeriesID` is the table's autoincrement Id and is only
        /// meaningful for objects read from the database.
        /// </summary>
        public class SeriesInfo
        {
            public int SeriesID { get; set; }
            public string PatientName { get; set; }
            public string PatientID { get; set; }
            public DateTime? BirthDate { get; set; }
            public string AccessionNumber { get; set; }
            public string StudyID { get; set; }
            public DateTime? StudyDate { get; set; }
            public string StudyDescription { get; set; }
            public string SeriesNumber { get; set; }
            public string SeriesDescription { get; set; }
            public DateTime? RegistrationDate { get; set; }
            public string DisplayStatus { get; set; }
            public SeriesInfo() { }
            /// <summary>
            /// Used when registering a new series: it stamps `RegistrationDate` with the local
            /// current time and leaves `SeriesID` at 0 until the insert assigns a real Id.
            /// </summary>
            public SeriesInfo(string patientName,
                              string patientID,
                              DateTime? birthDate,
                              string accessionNumber,
                              string studyID,
                              DateTime?studyDate,
                              string studyDescription,
                              string seriesNumber,
                              string seriesDescription,
                              string displayStatus)
            {
                PatientName = patientName;
                PatientID = patientID;
                BirthDate = birthDate;
                AccessionNumber = accessionNumber;
                StudyID = studyID;
                StudyDate = studyDate;
                StudyDescription = studyDescription;
                SeriesNumber = seriesNumber;
                SeriesDescription = seriesDescription;
                RegistrationDate = DateTime.Now;
                DisplayStatus = displayStatus;
            }
            /// <summary>
            /// Maps each column by name through the null-tolerant helpers: a NULL Id becomes -1,
            /// NULL text becomes "", NULL dates stay null. A column missing from the row makes the
            /// `DataRow` indexer throw.
            /// </summary>
            public SeriesInfo(DataRow row)
            {
                SeriesID = GetRowValueInteger(row,"Id",-1);
                PatientName = GetRowValueString(row, "PatientName", string.Empty);
                PatientID = GetRowValueString(row, "PatientID", string.Empty);
                BirthDate = GetRowValueDateTime(row, "BirthDate", null);
                AccessionNumber =GetRowValueString(row, "AccessionNumber", string.Empty);
                StudyID = GetRowValueString(row, "StudyID", string.Empty);
                StudyDate = GetRowValueDateTime(row, "StudyDate", null);
                StudyDescription = GetRowValueString(row, "StudyDescription", string.Empty);
                SeriesNumber = GetRowValueString(row, "SeriesNumber", string.Empty);
                SeriesDescription = GetRowValueString(row, "SeriesDescription", string.Empty);
                RegistrationDate = GetRowValueDateTime(row, "RegistrationDate", null);
                DisplayStatus = GetRowValueString(row, "DisplayStatus", string.Empty);
            }
        }
        /// <summary>
        /// One annotation text for a single frame of a series in one plane; (SeriesID, FrameNo,
        /// Plane) is the table's primary key, so each triple holds at most one text.
        /// </summary>
        public class AnnotationInfo
        {
            public int SeriesID { get; set; }
            public DcmFile.PlaneType Plane { get; set; }
            public int FrameNo { get; set; }
            public string Value { get; set; }
            public AnnotationInfo(int seriesID,DcmFile.PlaneType type, int frameNo, string value)
            {
                SeriesID = seriesID;
                Plane = type;
                FrameNo = frameNo;
                Value = value;
            }
            public AnnotationInfo(DataRow row)
            {
                SeriesID = GetRowValueInteger(row, "SeriesID", -1);
                FrameNo = GetRowValueInteger(row, "FrameNo", -1);
                // The constant `AnnotationTbl` is "Annotation", which is also the text column's
                // name in the schema, so it serves here as a column name.
                Value = GetRowValueString(row,LocalDB.AnnotationTbl, string.Empty);

                // A NULL Plane column falls back to 1, cast directly to the enum.
                Plane = (DcmFile.PlaneType)GetRowValueInteger(row, "Plane", 1);
            }
            /// <summary>
            /// Field-by-field copy; `Value` is a string, so the copy shares the same immutable
            /// text.
            /// </summary>
            public AnnotationInfo(AnnotationInfo src)
            {
                SeriesID = src.SeriesID;
                Plane = src.Plane;
                FrameNo = src.FrameNo;
                Value = src.Value;
            }
        }

        /// <summary>
        /// Collects series rows as `SqliteDataAdapter.Fill` adds them to a `DataTable`, so progress
        /// can be reported and cancellation honoured row by row rather than after the whole query.
        /// </summary>
        internal class SeriesLoader 
        { 
            /// <summary>
            /// Created once in the constructor so the same delegate instance can be both attached
            /// to and detached from the table's `RowChanged` event.
            /// </summary>
            public DataRowChangeEventHandler RowChangeHandler { get; private set; }
            private int _RecordCount;
            /// <summary>
            /// Setting the expected total raises a progress callback with zero rows loaded; the
            /// constructor sets it to 0 and the fetch later sets the real count before filling.
            /// </summary>
            public int RecordCount 
            { 
                get{ return _RecordCount;}
                set
                {
                    _RecordCount = value;
                    if (eventHandler != null)
                    {
                        eventHandler(new LoadingStateArg(_RecordCount,0));
                    }
                }
            }
            private LoadingEventDelegate eventHandler;
            private CancellationToken ct;
            public List<SeriesInfo> Series=new List<SeriesInfo>();
            
            public SeriesLoader(CancellationToken ct, LoadingEventDelegate eventHandler)
            {
                this.RowChangeHandler = new DataRowChangeEventHandler(OnRowChanged);
                this.eventHandler = eventHandler;
                this.ct = ct;
                this.RecordCount = 0;
            }
                       
            /// <summary>
            /// Fill accepts each loaded row, which raises `RowChanged` with `Commit`; other actions
            /// are ignored so each fetched row is handled once.
            /// </summary>
            private void OnRowChanged(object sender, DataRowChangeEventArgs e)
            {
                if (e.Action == DataRowAction.Commit)
                {
                    // On cancellation the partial list is emptied before throwing, so a caller
                    // catching the exception is left with no half-loaded result; the exception
                    // passes out through `Fill`.
                    if(ct.IsCancellationRequested)
                    {
                        Series.Clear();
                        ct.ThrowIfCancellationRequested();
                    }                    
                    // Fill appends rows in order, so the table's last row is the one just
                    // committed; it is converted into a `SeriesInfo` and the callback receives the
                    // total and the current row count.
                    DataRow row = e.Row.Table.Rows[e.Row.Table.Rows.Count-1];
                    Series.Add(new SeriesInfo(row));
                    if (eventHandler != null)
                    {
                        eventHandler(new LoadingStateArg(_RecordCount, e.Row.Table.Rows.Count));
                    }
                }
            }     
        }

        /// <summary>
        /// Same row-by-row scheme as `SeriesLoader`, but each row's BLOB is deserialized into a
        /// `DcmFile` as soon as it arrives.
        /// </summary>
        internal class DatasetLoader
        {
            public DataRowChangeEventHandler RowChangeHandler { get; private set; }
            private int _RecordCount;
            public int RecordCount
            {
                get { return _RecordCount; }
                set
                {
                    _RecordCount = value;
                    if (eventHandler != null)
                    {
                        eventHandler(new LoadingStateArg(_RecordCount, 0));
                    }
                }
            }
            private LoadingEventDelegate eventHandler;
            private CancellationToken ct;
            public List<DcmFile> Dataset = new List<DcmFile>();
            public DatasetLoader(CancellationToken ct, LoadingEventDelegate eventHandler)
            {
                this.RowChangeHandler = new DataRowChangeEventHandler(OnRowChanged);
                this.eventHandler = eventHandler;
                this.ct = ct;
                RecordCount = 0;
            }

            private void OnRowChanged(object sender, DataRowChangeEventArgs e)
            {
                if (e.Action == DataRowAction.Commit)
                {
                    if (ct.IsCancellationRequested)
                    {
                        Dataset.Clear();
                        ct.ThrowIfCancellationRequested();
                    }
                    DataRow row = e.Row.Table.Rows[e.Row.Table.Rows.Count - 1];
                    // A NULL BLOB yields null here, and `new MemoryStream(null)` then throws
                    // `ArgumentNullException`, which stops the whole fill.
                    var array = GetRowValueBinary(row, "Dataset", null);
                    using (var ms = new MemoryStream(array))
                    {
                        // The stream is disposed right after construction, so `DcmFile` must
                        // finish reading from it inside its constructor.
                        Dataset.Add(new DcmFile(ms));
                    }
                    if (eventHandler != null)
                    {
                        eventHandler(new LoadingStateArg(_RecordCount, e.Row.Table.Rows.Count));
                    }
                    array = null;
                }
            }
        }   
        #endregion
        
        #region const value
        /// <summary>
        /// Table names used both in the CREATE statements and in every query; changing one alters
        /// where existing files are read from.
        /// </summary>
        private const string SeriesTbl = "SeriesTbl";
        private const string DatasetTbl = "DatasetTbl";
        /// <summary>
        /// Name of the single-row version table, whose one column has the same name.
        /// </summary>
        private const string VersionTbl = "Version";
        private const string AnnotationTbl = "Annotation";

        /// <summary>
        /// Schema version written into new files by `CreataVersionTable`.
        /// </summary>
        public const string Version = "1.0.0";
        #endregion 

        #region private method
        /// <summary>
        /// Each call returns a new, unopened connection; callers open it and dispose it in a using
        /// block.
        /// </summary>
        private static SQLiteConnection GetConnection(string path)
        {
            return new SQLiteConnection(CreateDataSourceString(path));
        }
        /// <summary>
        /// Builds a new database file with all four tables and the version row, inside one
        /// transaction so a failure leaves no partial schema committed.
        /// </summary>
        private static void Create(string path)
        {
            // An existing file is left untouched, even if its schema is incomplete.
            if (File.Exists(path)) return;
            try
            {
                // The parent directory is created first because SQLite creates the file itself but
                // not missing folders.
                var directry = Path.GetDirectoryName(path);
                if (!Directory.Exists(directry))
                {
                    Directory.CreateDirectory(directry);
                }
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        CreataVersionTable(conn);
                        CreateSeriesTable(conn);
                        CreateDatasetTable(conn);
                        CreataAnnotationTable(conn);
                        tran.Commit();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Deletes a series row, its dataset BLOBs and its annotations in one transaction, so
        /// either all three deletes commit or none do; the ID is an int, so the formatted SQL
        /// contains only digits.
        /// </summary>
        private static void Remove(string path, int seriesID)
        {
            try
            {
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = string.Format("delete from {0} where Id ={1};", LocalDB.SeriesTbl, seriesID);
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = string.Format("delete from {0} where SeriesID ={1};", LocalDB.DatasetTbl, seriesID);
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = string.Format("delete from {0} where SeriesID ={1};", LocalDB.AnnotationTbl, seriesID);
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                    conn.Close();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Opens a connection without a transaction and runs VACUUM on it; SQLite refuses VACUUM
        /// inside an open transaction.
        /// </summary>
        private static void CleanUp(string path)
        {
            try
            {
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    CleanUp(conn);
                    conn.Close();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Inserts the series row, then one dataset row per file tagged with the new Id, all in one
        /// transaction, so a failed file insert also rolls back the series row.
        /// </summary>
        private static void Add(string path, SeriesInfo series,IEnumerable<DcmFile> files)
        {
            // A null or empty file list returns before opening the database, so no series row is
            // ever created without at least one dataset.
            if (files == null || files.Any() == false) return;
            try
            {
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        // The Id returned by the insert links each dataset row to its series.
                        var id=AddNewSeries(conn, series);
                        foreach (var item in files)
                        {
                            AddNewDataset(conn, id, item);                            
                        }
                        tran.Commit();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
           
        }

        /// <summary>
        /// Counts the dataset rows of one series, used as the progress total before the dataset
        /// fetch.
        /// </summary>
        private static int GetDatsetRecordCount(SQLiteConnection con,int seriesID)
        {
            long ret = 0;
            using (var command = con.CreateCommand())
            {
                var sql = new StringBuilder();

                sql.Append(" SELECT COUNT(*) ");
                sql.AppendFormat(" FROM {0} ", DatasetTbl);
                sql.AppendFormat(" WHERE SeriesID={0} ", seriesID);
                
                command.CommandText = sql.ToString();
                var count = command.ExecuteScalar();
                if (count != null)
                {
                    Convert.ToDecimal(count);
                    // SQLite returns COUNT(*) as a 64-bit integer, so the boxed value unboxes to
                    // long before being narrowed to int.
                    ret = (long)count;
                }
            }
            return (int)ret;
        }
        /// <summary>
        /// Runs COUNT(*) with the same WHERE clause and parameters as the later series query, so
        /// the progress total matches the rows the fill will deliver.
        /// </summary>
        private static int GetSeriesRecordCount(SQLiteConnection con,SeriesCriteria criteria)
        {
            long ret = 0;
            using (var command = con.CreateCommand())
            {
                var where = criteria.Where;
                // `Parameters` builds new parameter objects on each read, so this command and the
                // later select each get their own instances.
                var parameters = criteria.Parameters;
                var sql = new StringBuilder();

                sql.Append(" SELECT COUNT(*) ");
                sql.AppendFormat(" FROM {0} ", SeriesTbl);
                if (where.Length > 0)
                {
                    sql.AppendFormat(" WHERE {0} ", where);
                }
                command.CommandText = sql.ToString();
                if (parameters.Any())
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                var count = command.ExecuteScalar();
                if (count != null)
                {
                    Convert.ToDecimal(count);
                    ret = (long)count;
                }
            }
            return (int)ret;
        }
        /// <summary>
        /// Fetches every dataset BLOB of one series into `loader.Dataset`, counting first so the
        /// loader can report "n of total" while the fill runs.
        /// </summary>
        private static void GetDataset(string path, int seriesID, DatasetLoader loader)
        {
            var table = new DataTable();
            // The handler must be attached before `Fill`, because the loader builds its list from
            // the row events raised during the fill.
            table.RowChanged += loader.RowChangeHandler;
            try
            {
                var sql = new StringBuilder();
                sql.AppendFormat(" SELECT {0} ", "*");
                sql.AppendFormat(" FROM {0} ", DatasetTbl);
                sql.AppendFormat(" WHERE SeriesID={0} ",seriesID);
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    // Counting and filling use the same open connection; setting `RecordCount`
                    // sends the initial progress callback.
                    loader.RecordCount=LocalDB.GetDatsetRecordCount(conn,seriesID);
                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    using (var adapter = new SQLiteDataAdapter(cmd))
                    {
                        adapter.Fill(table);
                    }
                    conn.Close();
                }
            }
            catch (System.OperationCanceledException ex)
            {
                System.Console.WriteLine("Series load canceled");
                throw;
            }
            catch (System.Exception ex)
            {
                throw;
            }
            finally
            {
                // Detaching and disposing run on success, cancellation and error alike; the loaded
                // objects already live in the loader, so nothing needed is lost with the table.
                table.RowChanged -= loader.RowChangeHandler;
                table.Dispose();
                table = null;
            }
        }
        /// <summary>
        /// Series search: counts matches for progress, then fills a table whose row events let the
        /// loader build `SeriesInfo` objects and check for cancellation.
        /// </summary>
        private static void GetSeries(string path, LocalDB.SeriesCriteria criteria, LocalDB.SeriesLoader loader)
        {
            var table = new DataTable();
            table.RowChanged += loader.RowChangeHandler;
            try
            {
                var where = criteria.Where;
                var parameters = criteria.Parameters;

                var sql = new StringBuilder();
                sql.AppendFormat(" SELECT {0} ", "*");
                sql.AppendFormat(" FROM {0} ", LocalDB.SeriesTbl);
                if (where.Length > 0)
                {
                    sql.AppendFormat(" WHERE {0} ", where);
                }
                using (var conn = GetConnection(path))
                {
                    conn.Open();

                    // `GetSeriesRecordCount` adds its own copy of the parameters to its own
                    // command, so the select below binds a separate set.
                    loader.RecordCount = LocalDB.GetSeriesRecordCount(conn, criteria);
                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        if (parameters.Any())
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        using (var adapter = new SQLiteDataAdapter(cmd))
                        {
                            adapter.Fill(table);
                        }
                    }
                    conn.Close();
                }
            }
            catch (System.OperationCanceledException ex)
            {
                System.Console.WriteLine("Series load canceled");
                throw;
            }
            catch (System.Exception ex)
            {
                throw;
            }
            finally
            {
                table.RowChanged -= loader.RowChangeHandler;
                table.Dispose();
            }
        }
        /// <summary>
        /// Loads a single series by Id without a loader or cancellation; returns null when no row
        /// matches.
        /// </summary>
        private static SeriesInfo GetSeries(string path,int seriesID)
        {
            LocalDB.SeriesInfo info = null;
            DataTable table = new DataTable();
            try
            {                
                using (var conn = GetConnection(path))
                {
                    conn.Open();

                    // Reuses the criteria builder so the Id is bound as a parameter; assigning a
                    // non-negative ID sets only the SeriesID bit, and the WHERE becomes " ( Id =
                    // @SeriesID) ".
                    var criteria = new LocalDB.SeriesCriteria();
                    criteria.SeriesID = seriesID;
                    var where = criteria.Where;
                    var parameters = criteria.Parameters;

                    var sql = new StringBuilder();
                    sql.AppendFormat(" SELECT {0} ", "*");
                    sql.AppendFormat(" FROM {0} ", LocalDB.SeriesTbl);
                    if (where.Length > 0)
                    {
                        sql.AppendFormat(" WHERE {0} ", where);
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql.ToString();
                        if (parameters.Any())
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }
                        using (var adapter = new SQLiteDataAdapter(cmd))
                        {
                            adapter.Fill(table);

                            if (table.Rows.Count != 0)
                            {
                                // Id is the primary key, so at most one row can match and only the
                                // first is read.
                                info = new LocalDB.SeriesInfo(table.Rows[0]);
                            }
                        }
                    }
                    conn.Close();
                }
                return info;
            }
            catch (System.Exception ex)
            {
                throw;
            }
            finally
            {
                if (table != null)
                {
                    table.Dispose();
                }
            }
        }       
        /// <summary>
        /// Changes only the `DisplayStatus` column of the series with the given Id on a connection
        /// supplied by the caller, who decides whether a transaction surrounds it; if no row has
        /// that Id nothing is written.
        /// </summary>
        private static void UpdateSeries(SQLiteConnection conn, LocalDB.SeriesInfo series)
        {
            try
            {                
                var builder = new StringBuilder();
                builder.Clear();
                builder.AppendFormat(" SELECT {0} ", "*");
                builder.AppendFormat(" FROM {0} ", LocalDB.SeriesTbl);
                builder.AppendFormat(" WHERE Id={0} ", series.SeriesID);

                var select_query = builder.ToString();

                builder.Clear();
                builder.AppendFormat(" UPDATE {0} ", LocalDB.SeriesTbl);
                builder.Append(" SET  DisplayStatus=@DisplayStatus ");
                builder.AppendFormat(" WHERE Id={0} ", series.SeriesID);

                var update_query = builder.ToString();

                using (var adapter = new SQLiteDataAdapter())
                {
                    // The adapter first loads the current row so the change can go through
                    // `DataAdapter.Update`, which runs the update command only for rows whose
                    // state is Modified.
                    adapter.SelectCommand = new SQLiteCommand(select_query, conn);
                    var ds = new DataSet();
                    adapter.Fill(ds, LocalDB.SeriesTbl);

                    var table = ds.Tables[LocalDB.SeriesTbl];
                    if (table.Rows.Count != 0)
                    {
                        var changedRows = new List<DataRow>();
                        foreach (DataRow row in table.Rows)
                        {
                            // Assigning the column marks the row Modified, which is what makes
                            // `Update` run the update command for it.
                            row["DisplayStatus"] = series.DisplayStatus;
                            changedRows.Add(row);
                        }
                        if (changedRows.Any())
                        {
                            var cmd = new SQLiteCommand(update_query, conn);

                            var param = new SQLiteParameter();

                            param.ParameterName = "@DisplayStatus";
                            // `SourceColumn` makes the adapter bind @DisplayStatus to each row's
                            // current DisplayStatus value at update time.
                            param.SourceColumn = "DisplayStatus";
                            cmd.Parameters.Add(param);

                            adapter.UpdateCommand = cmd;

                            adapter.Update(changedRows.ToArray());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                System.Console.WriteLine(ex.StackTrace);
                throw;
            }          
        }
        /// <summary>
        /// Reads every annotation row of one series and converts each into an `AnnotationInfo`;
        /// returns an empty array when the series has none.
        /// </summary>
        private static AnnotationInfo[] GetAnnotation(string path,int seriesID)
        {
            var list = new List<AnnotationInfo>();
            SQLiteConnection conn = null;            
            try
            {
                var sql = new StringBuilder();
                sql.AppendFormat(" SELECT {0} ", "*");
                sql.AppendFormat(" FROM {0} ", LocalDB.AnnotationTbl);
                sql.AppendFormat(" WHERE SeriesID={0} ", seriesID);
                using (conn = GetConnection(path))
                {
                    conn.Open();
                    using (SQLiteCommand command = new SQLiteCommand(sql.ToString(), conn))
                    using (var adapter = new SQLiteDataAdapter(command))
                    {
                        var table = new DataTable();
                        adapter.Fill(table);
                        foreach (DataRow row in table.Rows)
                        {
                            list.Add(new AnnotationInfo(row));
                        }
                        table.Dispose();
                    }
                    conn.Close();
                }
                return list.ToArray();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();                    
                }
            }            
        }
        /// <summary>
        /// Writes a batch of annotations in one transaction on a fresh connection; a null or empty
        /// batch returns without opening the database.
        /// </summary>
        private static void UpdateAnnotation(string path, IEnumerable<AnnotationInfo> annotations)
        {
            if (annotations == null || annotations.Any() == false) return;
            try
            {
                using (var conn = GetConnection(path))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        UpdateAnnotation(conn, annotations);
                        tran.Commit();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Upserts each annotation by its (SeriesID, FrameNo, Plane) key: an existing row gets its
        /// text replaced, a missing one is inserted. Entries run in order, so a later entry with
        /// the same key overwrites the text of an earlier one.
        /// </summary>
        private static void UpdateAnnotation(SQLiteConnection conn, IEnumerable<AnnotationInfo> annotations)
        {
            var builder = new StringBuilder();
            foreach (var info in annotations)
            {
                try
                {
                    builder.Clear();
                    builder.AppendFormat(" SELECT {0} ", "*");
                    builder.AppendFormat(" FROM {0} ", LocalDB.AnnotationTbl);
                    // All three key parts are ints, so the formatted SQL contains only numbers;
                    // the plane is stored as its integer enum value.
                    builder.AppendFormat(" WHERE SeriesID={0} AND FrameNo={1} AND Plane={2}",info.SeriesID,info.FrameNo,(int)info.Plane);

                    var select_query = builder.ToString();

                    builder.Clear();
                    builder.AppendFormat(" UPDATE {0} ", LocalDB.AnnotationTbl);
                    builder.Append(" SET  Annotation=@Annotation ");
                    builder.AppendFormat(" WHERE SeriesID={0} AND FrameNo={1} AND Plane={2}",info.SeriesID.ToString(),info.FrameNo.ToString(),((int)info.Plane));

                    var update_query = builder.ToString();

                    using (var adapter = new SQLiteDataAdapter())
                    {
                        adapter.SelectCommand = new SQLiteCommand(select_query, conn);
                        var ds = new DataSet();
                        adapter.Fill(ds, LocalDB.AnnotationTbl);

                        var table = ds.Tables[LocalDB.AnnotationTbl];
                        if (table.Rows.Count != 0)
                        {
                            var changedRows = new List<DataRow>();
                            foreach (DataRow row in table.Rows)
                            {
                                // Here `AnnotationTbl` names the text column, which shares the
                                // table's name, "Annotation".
                                row[AnnotationTbl] = info.Value;
                                changedRows.Add(row);
                            }
                            if (changedRows.Count != 0)
                            {
                                var cmd = new SQLiteCommand(update_query, conn);

                                var param = new SQLiteParameter();
                                param.ParameterName = "@Annotation";
                                // Binds @Annotation to each row's current value of the Annotation
                                // column when `Update` runs.
                                param.SourceColumn = AnnotationTbl;                                
                                cmd.Parameters.Add(param);

                                adapter.UpdateCommand = cmd;

                                adapter.Update(changedRows.ToArray());
                            }
                        }
                        else
                        {
                            // No row for this key yet, so a parameterized insert creates it; the
                            // primary key guarantees one row per key.
                            using (var cmd = conn.CreateCommand())
                            {
                                builder.Clear();
                                builder.AppendFormat("INSERT INTO {0} ", AnnotationTbl);
                                builder.Append("( SeriesID,FrameNo, Plane, Annotation ) VALUES ");
                                builder.Append("( @SeriesID, @FrameNo, @Plane, @Annotation );");
                                var cmd_text = builder.ToString();

                                cmd.CommandText = cmd_text;

                                cmd.Parameters.Add(new SQLiteParameter("@SeriesID", info.SeriesID));
                                cmd.Parameters.Add(new SQLiteParameter("@FrameNo", info.FrameNo));
                                cmd.Parameters.Add(new SQLiteParameter("@Plane", (int)info.Plane));
                                cmd.Parameters.Add(new SQLiteParameter("@Annotation", info.Value));
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    System.Console.WriteLine(ex.StackTrace);
                    throw;
                }                
            }
        }
        /// <summary>
        /// Inserts one series row and returns its new Id, read from `last_insert_rowid()` in the
        /// same command, which reports the last row inserted on this connection.
        /// </summary>
        private static int AddNewSeries(SQLiteConnection conn, SeriesInfo series)
        {
            int id = 0;
            using (var cmd = conn.CreateCommand())
            {
                var cmd_text = string.Format(@"INSERT INTO {0} (
                                                                    RegistrationDate,
                                                                    PatientName, 
                                                                    PatientID,
                                                                    BirthDate,
                                                                    AccessionNumber,
                                                                    StudyID, 
                                                                    StudyDate,
                                                                    StudyDescription,
                                                                    SeriesNumber,
                                                                    SeriesDescription,
                                                                    DisplayStatus
                                                                    ) 
                                                            VALUES(
                                                                    @RegistrationDate,
                                                                    @PatientName, 
                                                                    @PatientID,
                                                                    @BirthDate,
                                                                    @AccessionNumber,
                                                                    @StudyID, 
                                                                    @StudyDate,
                                                                    @StudyDescription,
                                                                    @SeriesNumber,
                                                                    @SeriesDescription,
                                                                    @DisplayStatus
                                                                );
                                                SELECT last_insert_rowid() AS RecordID;", LocalDB.SeriesTbl);

                cmd.CommandText = cmd_text;
                // `RegistrationDate` must have a value: `.Value` throws
                // `InvalidOperationException` when it is null, as with the parameterless
                // constructor.
                cmd.Parameters.Add(new SQLiteParameter("@RegistrationDate", series.RegistrationDate.Value));
                cmd.Parameters.Add(new SQLiteParameter("@PatientName", series.PatientName));
                cmd.Parameters.Add(new SQLiteParameter("@PatientID", series.PatientID));
                if (series.BirthDate != null)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@BirthDate", series.BirthDate.Value));
                }
                else
                {
                    // Casting null to object selects the name-and-value constructor, so the column
                    // is stored as NULL instead of a default date.
                    cmd.Parameters.Add(new SQLiteParameter("@BirthDate", (object)null));
                }
                cmd.Parameters.Add(new SQLiteParameter("@AccessionNumber", series.AccessionNumber));
                cmd.Parameters.Add(new SQLiteParameter("@StudyID", series.StudyID));
                if (series.StudyDate != null)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@StudyDate", series.StudyDate.Value));
                }
                else
                {
                    cmd.Parameters.Add(new SQLiteParameter("@StudyDate", (object)null));
                }
               
                cmd.Parameters.Add(new SQLiteParameter("@StudyDescription", series.StudyDescription));
                cmd.Parameters.Add(new SQLiteParameter("@SeriesNumber", series.SeriesNumber));
                cmd.Parameters.Add(new SQLiteParameter("@SeriesDescription", series.SeriesDescription));
                cmd.Parameters.Add(new SQLiteParameter("@DisplayStatus", series.DisplayStatus));
                cmd.Prepare();

                // The scalar is the value of the trailing SELECT; `Convert.ToInt32` narrows
                // SQLite's 64-bit integer to int.
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            return id;
        }        
        /// <summary>
        /// Serializes one `DcmFile` into memory and stores the bytes as a BLOB tied to the given
        /// series Id; the caller owns the connection and any transaction.
        /// </summary>
        private static void AddNewDataset(SQLiteConnection conn, int seriesID, DcmFile file)
        {
            using (var cmd = conn.CreateCommand())
            {
                var cmd_text = string.Format(@"INSERT INTO {0} (
                                                                    SeriesID, 
                                                                    DataSet
                                                                   ) 
                                                                   VALUES
                                                                    (
                                                                    @SeriesID, 
                                                                    @DataSet
                                                                    );", LocalDB.DatasetTbl);

                cmd.CommandText = cmd_text;
                cmd.Parameters.Add(new SQLiteParameter("@SeriesID", seriesID));

                using (var ms = new MemoryStream())
                {
                    file.Save(ms);
                    // `ToArray` copies the written bytes, so the array bound to the parameter
                    // stays valid after the stream is disposed.
                    cmd.Parameters.Add(new SQLiteParameter("@DataSet", ms.ToArray()));
                }
                cmd.Prepare();
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// VACUUM rebuilds the database file to release space freed by deletes; it needs exclusive
        /// use and cannot run inside a transaction.
        /// </summary>
        private static void CleanUp(SQLiteConnection con)
        {
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "vacuum;";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Builds a minimal connection string from the path alone, so SQLite's default settings
        /// apply.
        /// </summary>
        private static string CreateDataSourceString(string path)
        {
            return string.Format(@"Data Source={0}", path);
        }
        #endregion  

        #region public method
        /// <summary>
        /// Returns the text stored in the version table of an existing file; the table must contain
        /// at least one row, since row 0 is read without a check.
        /// </summary>
        public static string GetVersion(string path)
        {
            string version = null;
            try
            {
                StringBuilder cmd_text = new StringBuilder();
                cmd_text.AppendFormat(" SELECT {0} ", "*");
                cmd_text.AppendFormat(" FROM {0} ;", LocalDB.VersionTbl);
                using (var conn = GetConnection(path))
                {
                    conn.Open();

                    using (var cmd = new SQLiteCommand(cmd_text.ToString(), conn))
                    using (var adapter = new SQLiteDataAdapter(cmd))
                    {
                        var table = new DataTable();
                        adapter.Fill(table);
                        // The version table and its only column share one name, so `VersionTbl`
                        // serves as the column name here.
                        version = GetRowValueString(table.Rows[0], VersionTbl, string.Empty);
                        table.Dispose();
                    }
                    conn.Close();
                }
                return version;
            }
            catch (System.Exception ex)
            {
                throw;
            }
        }
        #endregion
        #region table create
        /// <summary>
        /// Creates the version table and writes the current `Version` constant as its only row;
        /// called only from `Create`, inside its transaction.
        /// </summary>
        private static void CreataVersionTable(SQLiteConnection conn)
        {
            var cmd_text = string.Format(@"CREATE TABLE {0}(
                                                    {1} TEXT 
                                                    )", VersionTbl, VersionTbl);
            CreateTable(conn, cmd_text);
            using (var cmd = conn.CreateCommand())
            {
                cmd_text = string.Format(@"INSERT INTO {0} (
                                                                    {1}
                                                                   ) 
                                                                   VALUES
                                                                    (
                                                                    @Version
                                                                    );", VersionTbl, VersionTbl);
                cmd.CommandText = cmd_text;
                cmd.Parameters.Add(new SQLiteParameter("@Version", Version));
                cmd.Prepare();
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// The composite primary key enforces one annotation per frame and plane of a series, which
        /// the upsert in `UpdateAnnotation` relies on.
        /// </summary>
        private static void CreataAnnotationTable(SQLiteConnection conn)
        {
            var cmd_text = string.Format(@"CREATE TABLE {0}(
                                                              SeriesID INTEGER, 
                                                              FrameNo INTEGER,
                                                              Plane INTEGER,
                                                              Annotation TEXT,
                                                              PRIMARY KEY (SeriesID, FrameNo, Plane))", AnnotationTbl);
            CreateTable(conn, cmd_text);
        }
        /// <summary>
        /// Id is an autoincrement primary key; the date columns are declared DATETIME and read back
        /// by parsing their text form in the row helpers.
        /// </summary>
        private static void CreateSeriesTable(SQLiteConnection conn)
        {
            var cmd_text = string.Format(@"CREATE TABLE {0}(
                                                    Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                                                    RegistrationDate DATETIME,
                                                    PatientName TEXT, 
                                                    PatientID TEXT,
                                                    BirthDate DATETIME,
                                                    AccessionNumber TEXT,
                                                    StudyID TEXT, 
                                                    StudyDate DATETIME,
                                                    StudyDescription TEXT,
                                                    SeriesNumber TEXT,
                                                    SeriesDescription TEXT,
                                                    DisplayStatus TEXT
                                                    )", SeriesTbl);
            CreateTable(conn, cmd_text);
        }
        /// <summary>
        /// Each row holds one serialized `DcmFile`; SeriesID links the row to the series table and
        /// is the key for fetches and deletes.
        /// </summary>
        private static void CreateDatasetTable(SQLiteConnection conn)
        {
            var cmd_text = string.Format(@"CREATE TABLE {0} (
                                                        Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                                                        SeriesID INTEGER, 
                                                        DataSet BLOB
                                                        )", DatasetTbl);
            CreateTable(conn, cmd_text);
        }

        /// <summary>
        /// Runs a DDL statement on the caller's connection, within whatever transaction is open.
        /// </summary>
        private static void CreateTable(SQLiteConnection conn, string cmdString)
        {
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = cmdString;

                cmd.ExecuteNonQuery();
            }
        }
        #endregion
        #region helper
        /// <summary>
        /// Reads a column as int: a NULL column gives the default, but text that fails to parse
        /// gives 0, because `TryParse` always writes its out variable; e.g. "abc" yields 0, not
        /// defValue.
        /// </summary>
        internal static int GetRowValueInteger(DataRow drow, string columnName, int defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                int.TryParse(drow[columnName].ToString(), out value);
            }
            return value;
        }
        /// <summary>
        /// NULL gives the default; any non-NULL value yields a number, with unparsable text
        /// becoming 0 rather than null.
        /// </summary>
        internal static int? GetRowValueNullableInteger(DataRow drow, string columnName, int? defValue)
        {
            int? value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                int ret = 0;
                int.TryParse(drow[columnName].ToString(), out ret);
                value = ret;
            }
            return value;
        }
        /// <summary>
        /// `bool.TryParse` accepts only "True" or "False" in any letter case, so other stored text,
        /// such as "1", becomes false.
        /// </summary>
        internal static bool GetRowValueBoolean(DataRow drow, string columnName, bool defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                bool.TryParse(drow[columnName].ToString(), out value);
            }
            return value;
        }
        /// <summary>
        /// As with the integer helper, unparsable non-NULL text gives 0.0, not the default.
        /// </summary>
        internal static Double GetRowValueDouble(DataRow drow, string columnName, Double defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                Double.TryParse(drow[columnName].ToString(), out value);
            }
            return value;
        }
        internal static double? GetRowValueNullableDouble(DataRow drow, string columnName, double? defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                var ret = 0.0;
                Double.TryParse(drow[columnName].ToString(), out ret);
                value = ret;
            }
            return value;
        }
        /// <summary>
        /// Any non-NULL value is converted with `ToString`, so numbers and dates come back in their
        /// text form.
        /// </summary>
        internal static string GetRowValueString(DataRow drow, string columnName, string defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                value = drow[columnName].ToString();
            }
            return value;
        }
        /// <summary>
        /// Casts directly, so a non-NULL value that is not a byte array throws
        /// `InvalidCastException`.
        /// </summary>
        internal static byte[] GetRowValueBinary(DataRow drow, string columnName, byte[] defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                value = (byte[])drow[columnName];
            }
            return value;
        }
        /// <summary>
        /// Parses the text form of the value; unparsable text gives `DateTime.MinValue`, not the
        /// default.
        /// </summary>
        internal static DateTime GetRowValueDateTime(DataRow drow, string columnName, DateTime defValue)
        {
            var value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                DateTime.TryParse(drow[columnName].ToString(), out value);
            }
            return value;
        }
        /// <summary>
        /// NULL keeps the default, often null; a non-NULL value that fails to parse becomes
        /// `DateTime.MinValue` instead of null.
        /// </summary>
        internal static DateTime? GetRowValueDateTime(DataRow drow, string columnName, DateTime? defValue)
        {
            DateTime? value = defValue;
            if (drow[columnName] != System.DBNull.Value)
            {
                DateTime ret;
                DateTime.TryParse(drow[columnName].ToString(), out ret);
                value = ret;
            }
            return value;
        }
        #endregion  
        /// <summary>
        /// Path-bound front end to the static routines; the overloads that take a connection leave
        /// connection lifetime and transactions to the caller, who can get a connection from
        /// `GetConnection`.
        /// </summary>
        public class Database 
        {
            public string Path { get; private set; }
            public Database(string path)
            {
                this.Path = path;
            }
            #region database 
            /// <summary>
            /// A new path gets the full schema; for an existing file only the version is read,
            /// which throws if the file lacks the version table.
            /// </summary>
            public void Initialize()
            {
                if (File.Exists(Path))
                {
                    var version=LocalDB.GetVersion(Path);
                }
                else
                {
                    LocalDB.Create(Path);
                }
            }
            public void CleanUp()
            {
                LocalDB.CleanUp(Path);
            }
            #endregion
            #region series
            public void Remove(int seriesID)
            {
                LocalDB.Remove(Path,seriesID);                
            }
            public void Add(SeriesInfo series, IEnumerable<DcmFile> files)
            {
                LocalDB.Add(Path, series, files);
            }
            /// <summary>
            /// Runs the dataset fetch with a fresh loader and returns its list; after cancellation
            /// the exception propagates and the list is not returned.
            /// </summary>
            public List<DcmFile> GetDataset(int seriesID, System.Threading.CancellationToken ct, LoadingEventDelegate eventHandler)
            {
                var loader = new LocalDB.DatasetLoader(ct, eventHandler);
                LocalDB.GetDataset(Path, seriesID, loader);
                var dataset = loader.Dataset;
                loader = null;
                return dataset;
            }
            /// <summary>
            /// The loader gets no progress callback, so only cancellation affects the search;
            /// matches come back in the order the query returns them.
            /// </summary>
            public SeriesInfo[] GetSeries(SeriesCriteria criteria, System.Threading.CancellationToken ct)
            {
                var loader = new LocalDB.SeriesLoader(ct, null);
                LocalDB.GetSeries(Path, criteria, loader);
                return loader.Series.ToArray();
            }
            public SeriesInfo GetSeries(int id)
            {
                return LocalDB.GetSeries(Path, id);
            }

            /// <summary>
            /// Works on the caller's open connection, so the series row and its `AddNewDataset`
            /// rows can share one caller-managed transaction.
            /// </summary>
            public int AddNewSeries(SQLiteConnection conn,SeriesInfo series)
            {
                return LocalDB.AddNewSeries(conn, series);

            }
            public void AddNewDataset(SQLiteConnection conn,int seriesID,DcmFile file)
            {
                LocalDB.AddNewDataset(conn, seriesID, file);
            } 
            #endregion

            #region annotation 
            /// <summary>
            /// Groups annotations first by plane, then by frame number; all four planes get an
            /// entry up front, so lookups by plane find a dictionary even when it is empty.
            /// </summary>
            public Dictionary<DcmFile.PlaneType, Dictionary<uint, LocalDB.AnnotationInfo>> GetAnnotation(int seriesID)
            {
                var dictionary = new Dictionary<DcmFile.PlaneType, Dictionary<uint, LocalDB.AnnotationInfo>>();
                dictionary[DcmFile.PlaneType.Axial] = new Dictionary<uint, AnnotationInfo>();
                dictionary[DcmFile.PlaneType.Coronal] = new Dictionary<uint, AnnotationInfo>();
                dictionary[DcmFile.PlaneType.Sagittal] = new Dictionary<uint, AnnotationInfo>();
                dictionary[DcmFile.PlaneType.None] = new Dictionary<uint, AnnotationInfo>();

                var entries = LocalDB.GetAnnotation(Path, seriesID);
                foreach (var ent in entries)
                {
                    // A stored plane value outside the four prepared keys makes this indexer throw
                    // `KeyNotFoundException`.
                    var subDic = dictionary[ent.Plane];
                    // Indexer assignment, so a second entry for the same plane and frame replaces
                    // the first; FrameNo is converted to uint for the key.
                    subDic[(uint)ent.FrameNo] = ent;
                }
                return dictionary;
            }
            /// <summary>
            /// Upserts a batch in its own transaction; use the connection overload to combine it
            /// with other writes.
            /// </summary>
            public void UpdateAnnotation(IEnumerable<LocalDB.AnnotationInfo> annotations)
            {
                LocalDB.UpdateAnnotation(Path, annotations);
            }
            public void UpdateAnnotation(SQLiteConnection conn, IEnumerable<LocalDB.AnnotationInfo> annotations)
            {
                LocalDB.UpdateAnnotation(conn, annotations);
            }
            public void UpdateSeries(SQLiteConnection conn, SeriesInfo series)
            {
                LocalDB.UpdateSeries(conn, series);
            }
            #endregion
            /// <summary>
            /// Returns a new unopened connection to this database; the caller opens, commits and
            /// disposes it.
            /// </summary>
            public SQLiteConnection GetConnection()
            {
                return LocalDB.GetConnection(Path);
            }
        }
      
    }
  
}
