/*
 * The local series database (LocalDB.Database on SQLite): create, add series with their datasets,
 * search by each criterion, load datasets, annotations, remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Themisto.IO;
using Xunit;
using static Sycorax.DB.LocalDB;

namespace Sycorax.Tests
{
    public class LocalDBTests : IDisposable
    {
        /// <summary>
        /// Each xUnit test runs on a new instance, so every test gets its own folder and database;
        /// the folder is also handed to TestDicom.Create for the DICOM files, and Dispose deletes
        /// it recursively.
        /// </summary>
        private readonly string folder = TestDicom.NewFolder();
        private readonly Database db;

        public LocalDBTests()
        {
            // The database file sits in a LocalDB subfolder of the test folder, and Initialize
            // runs before any test touches the database.
            db = new Database(Path.Combine(folder, "LocalDB", "series.db"));
            db.Initialize();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes `files` DICOM files of one series and stores them as one series. Dates are passed
        /// as yyyyMMdd strings, and instance UIDs are the series UID plus ".1", ".2" and so on;
        /// with seriesUid "1.2.826.0.1.1" and files 2 they are "1.2.826.0.1.1.1" and
        /// "1.2.826.0.1.1.2".
        /// </summary>
        private int AddSeries(string name, string id, DateTime birth, string accession, DateTime studyDate, string seriesUid, int files)
        {
            List<DcmFile> dcms = new List<DcmFile>();
            for (int i = 0; i < files; i++)
            {
                dcms.Add(new DcmFile(TestDicom.Create(folder, name, id, birth.ToString("yyyyMMdd"), accession,
                    studyDate.ToString("yyyyMMdd"), seriesUid, seriesUid + "." + (i + 1))));
            }
            SeriesInfo info = new SeriesInfo(name, id, birth, accession, "1", studyDate, "study", "1", "series of " + name, "<Views/>");
            db.Add(info, dcms);
            // The new series is found again by patient ID and Single() throws unless exactly one
            // matches, so each call within a test needs its own patient ID.
            return db.GetSeries(new SeriesCriteria { PatientID = id }, CancellationToken.None).Single().SeriesID;
        }

        [Fact]
        public void Initialize_CreatesTheDatabaseOnceAndKeepsItsData()
        {
            // The version stored in the new file must equal the code's LocalDB.Version.
            Assert.Equal(Sycorax.DB.LocalDB.Version, GetVersion(db.Path));
            int id = AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 1);

            // Running Initialize on an existing database must not recreate it; the series added
            // before must still be there.
            db.Initialize();

            Assert.Equal("Yamada^Taro", db.GetSeries(id).PatientName);
        }

        [Fact]
        public void GetSeries_FindsSeriesByEachCriterion()
        {
            int taro = AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 1);
            int hanako = AddSeries("Suzuki^Hanako", "P002", new DateTime(1980, 3, 4), "B002", new DateTime(2024, 2, 10), "1.2.826.0.1.2", 1);

            // IDs are sorted, so the assertions do not depend on the order GetSeries returns them
            // in.
            Func<SeriesCriteria, int[]> find = c => db.GetSeries(c, CancellationToken.None).Select(s => s.SeriesID).OrderBy(i => i).ToArray();

            Assert.Equal(new[] { taro, hanako }, find(new SeriesCriteria()));
            // Name, ID and accession criteria match part of the value: "Taro" finds "Yamada^Taro",
            // "002" finds "P002" and "B00" finds "B002".
            Assert.Equal(new[] { taro }, find(new SeriesCriteria { PatientName = "Taro" }));
            Assert.Equal(new[] { hanako }, find(new SeriesCriteria { PatientID = "002" }));
            Assert.Equal(new[] { taro }, find(new SeriesCriteria { BirthDate = new DateTime(1970, 1, 2) }));
            Assert.Equal(new[] { hanako }, find(new SeriesCriteria { AccessionNumber = "B00" }));
            // A StudyDateFrom of 2024-02-01 keeps only the study of 2024-02-10, and a StudyDateTo
            // of 2024-01-31 keeps only the study of 2024-01-05.
            Assert.Equal(new[] { hanako }, find(new SeriesCriteria { StudyDateFrom = new DateTime(2024, 2, 1) }));
            Assert.Equal(new[] { taro }, find(new SeriesCriteria { StudyDateTo = new DateTime(2024, 1, 31) }));
            // The registration date comes from the time of Add, not from the files, so a window of
            // one hour either side of now holds both series, and a bound one day back holds none.
            Assert.Equal(new[] { taro, hanako }, find(new SeriesCriteria { RegistrationDateFrom = DateTime.Now.AddHours(-1), RegistrationDateTo = DateTime.Now.AddHours(1) }));
            Assert.Empty(find(new SeriesCriteria { RegistrationDateTo = DateTime.Now.AddDays(-1) }));
            Assert.Equal(new[] { hanako }, find(new SeriesCriteria { SeriesID = hanako }));
            // Criteria combine with AND: Taro's name with Hanako's ID matches nothing.
            Assert.Empty(find(new SeriesCriteria { PatientName = "Taro", PatientID = "P002" }));
        }

        [Fact]
        public void GetDataset_LoadsEveryStoredFileAndReportsProgress()
        {
            int id = AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 2);
            List<int> loaded = new List<int>();

            // The callback receives the count loaded so far, and the last report must equal the
            // number of files stored, 2.
            List<DcmFile> files = db.GetDataset(id, CancellationToken.None, arg => loaded.Add(arg.Loaded));

            Assert.Equal(new[] { "1.2.826.0.1.1.1", "1.2.826.0.1.1.2" },
                files.Select(f => f.GetStringValue(0x0008, 0x0018, null)).OrderBy(s => s).ToArray());
            Assert.Equal(2, loaded.Last());
            // An ID no series has gives null rather than an exception.
            Assert.Null(db.GetSeries(id + 100));
        }

        [Fact]
        public void GetSeries_WithCancelledToken_Throws()
        {
            AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 1);
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.Cancel();

            // A token cancelled before the call must still stop the search with an
            // OperationCanceledException or a subclass.
            Assert.ThrowsAny<OperationCanceledException>(() => db.GetSeries(new SeriesCriteria(), cts.Token));
        }

        [Fact]
        public void UpdateAnnotation_InsertsThenReplacesByFrameAndPlane()
        {
            int id = AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 1);

            db.UpdateAnnotation(new[] { new AnnotationInfo(id, DcmFile.PlaneType.None, 0, "first"), new AnnotationInfo(id, DcmFile.PlaneType.Axial, 3, "axial") });
            // This replaces only the annotation of plane None at frame 0; the Axial entry at frame
            // 3 from the first call must survive.
            db.UpdateAnnotation(new[] { new AnnotationInfo(id, DcmFile.PlaneType.None, 0, "second") });

            var annotations = db.GetAnnotation(id);
            Assert.Equal("second", annotations[DcmFile.PlaneType.None][0].Value);
            Assert.Equal("axial", annotations[DcmFile.PlaneType.Axial][3].Value);
            // GetAnnotation gives an entry for a plane with no annotations, an empty one, rather
            // than leaving the key out.
            Assert.Empty(annotations[DcmFile.PlaneType.Coronal]);
        }

        [Fact]
        public void Remove_DeletesTheSeriesWithItsDatasetsAndAnnotations()
        {
            int taro = AddSeries("Yamada^Taro", "P001", new DateTime(1970, 1, 2), "A001", new DateTime(2024, 1, 5), "1.2.826.0.1.1", 2);
            int hanako = AddSeries("Suzuki^Hanako", "P002", new DateTime(1980, 3, 4), "B002", new DateTime(2024, 2, 10), "1.2.826.0.1.2", 1);
            db.UpdateAnnotation(new[] { new AnnotationInfo(taro, DcmFile.PlaneType.None, 0, "note") });

            db.Remove(taro);
            db.CleanUp();

            Assert.Null(db.GetSeries(taro));
            Assert.Empty(db.GetDataset(taro, CancellationToken.None, null));
            Assert.Empty(db.GetAnnotation(taro)[DcmFile.PlaneType.None]);
            // Removing one series must leave the other series' single dataset in place.
            Assert.Single(db.GetDataset(hanako, CancellationToken.None, null));
        }
    }
}
