/*
 * Reads patient, study, series and instance rows of a PACS SQL database through one shared
 * Database handle and turns each row into an entity object. The four Read methods build a fixed
 * column list, append a caller-supplied WHERE clause and stream results lazily. Every higher-level
 * method materialises those results with ToArray or ToList before it issues the next query.
 * GetPatientData and GetStudyData gather all four levels for one patient or accession number, and
 * GetStudyTree nests them into patient, study, series and instance nodes. The report and
 * order-document lookups walk from study to series to instances to pick one file, while
 * CountInstances returns per-accession instance counts, either from one parameterised join query
 * or from per-study nested reads.
 */
using ALBELOR.Data2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PACS.Connector
{
    public class PacsConnector
    {
        /// <summary>
        /// Shared by every query below; it is set once in the constructor and never replaced.
        /// </summary>
        private readonly Database Database;

        /// <summary>
        /// Wraps the given connection string as is; nothing is validated here.
        /// </summary>
        public PacsConnector(string dsn)
        {
            Database = new SqlDatabase(dsn);
        }

        /// <summary>
        /// Builds the connection string with SqlDatabase.SqlDsn from the four parts, then creates
        /// the same kind of handle as the single-argument constructor.
        /// </summary>
        public PacsConnector(string server, string databaseName, string user, string password)
        {
            var connectionString = SqlDatabase.SqlDsn(server, databaseName, user, password);

            Database = new SqlDatabase(connectionString);
        }

        /// <summary>
        /// Iterator: the query runs only when enumeration starts, and the using declaration
        /// disposes the reader when the loop ends or the enumerator is disposed early. sqlWhere is
        /// appended straight after "[patients]", so it must be empty or begin with a space (e.g. "
        /// where PatID = 'X'"); the same holds for the other three Read methods.
        /// </summary>
        public IEnumerable<Patient> ReadPatients(string sqlWhere)
        {
            using var reader = new DataImport(Database, DataImport.Modes.SQL,
                    "SELECT [AppendDate], [PatID], [PatName], [PatNameF], [PatNameG], [PatNameM], [PatNameP], [PatNameS], " +
                    "[PatBdt], [PatSex], [PatComments] " +
                    "FROM [patients]" + sqlWhere);
            // Each Read advances one row, and the Patient constructor reads its fields from the
            // current row, so the object must be built before the next Read.
            while (reader.Read())
                yield return new Patient(reader);
        }

        /// <summary>
        /// Same streaming pattern as ReadPatients, over the studies table; the selected columns are
        /// what the Study constructor reads from the row.
        /// </summary>
        public IEnumerable<Study> ReadStudies(string sqlWhere)
        {
            using var reader = new DataImport(Database, DataImport.Modes.SQL,
                    "SELECT [AppendDate], [LastAccess], [LastUpdate], [SizeUncoded], [SizeCoded], [PatID], [StudyUID], [StudyDir], " +
                    "[StudyID], [StdDate], [StdTime], [AccessionNo], [ModsInStudy], [AEsInStudy], [RefPhysName], [RefPhysNameF], " +
                    "[RefPhysNameG], [RefPhysNameM], [RefPhysNameP], [RefPhysNameS], [ReqPhysName], [ReqPhysNameF], [ReqPhysNameG], " +
                    "[ReqPhysNameM], [ReqPhysNameP], [ReqPhysNameS], [StudyDescr], [AdmitDiag], [PatAge], [PatSize], [PatWeight], " +
                    "[PatHistory], [SLMStatus], [SLMTimeStamp], [SLMText], [SLMSource], [SLMLastStatus], [SLMTaskUID] " +
                    "FROM [studies]" + sqlWhere);
            while (reader.Read())
                yield return new Study(reader);
        }

        /// <summary>
        /// Series rows carry PatID and StudyUID, so both patient-level and study-level filters can
        /// be applied here.
        /// </summary>
        public IEnumerable<Series> ReadSeries(string sqlWhere)
        {
            using var reader = new DataImport(Database, DataImport.Modes.SQL,
                    "SELECT [AppendDate], [PatID], [StudyUID], [SeriesUID], [SeriesNo], [SeriesDt], [SeriesTime], " +
                    "[ModalityType], [BodyPart], [SeriesDescr], [ReqProcID], [SchedProcStepID], [KeyDocuments] " +
                    "FROM [series]" + sqlWhere);
            while (reader.Read())
                yield return new Series(reader);
        }

        /// <summary>
        /// Instance rows carry PatID, StudyUID and SeriesUID, letting callers filter at any level
        /// of the hierarchy.
        /// </summary>
        public IEnumerable<Instance> ReadInstances(string sqlWhere)
        {
            using var reader = new DataImport(Database, DataImport.Modes.SQL,
                    "SELECT [AppendDate], [PatID], [StudyUID], [SeriesUID], [SOPInstanceUID], [FileName], [DCMName], " +
                    "[TransferSyntaxUID], [ImplementationClassUID], [SOPClassUID], [ImgNo], [ImgType], [ImgComments], " +
                    "[PhotoInterpr], [Planes], [PlanarConfig], [Rows], [Cols], [BitsAllocated], [BitsStored], [HighBit], [PixelRep], " +
                    "[NumOfFrames], [LRows], [LCols] " +
                    "FROM [instances]" + sqlWhere);
            while (reader.Read())
                yield return new Instance(reader);
        }

        /// <summary>
        /// Strips a trailing "_" plus a 32-hex-digit GUID ("N" format) from a patient ID after
        /// trimming it. Example: "P1_" followed by 32 hex digits gives "P1"; "P1_X" and "P1_" are
        /// returned unchanged; null or blank input gives null.
        /// </summary>
        public static string GetBasePatID(string patID)
        {
            var value = patID?.Trim();

            if (string.IsNullOrWhiteSpace(value))
                return null;

            var suffixPos = value.LastIndexOf('_');

            // suffixPos > 0 keeps an ID that starts with "_" intact, and the second test ensures
            // at least one character follows the underscore; TryParseExact with "N" then demands
            // exactly 32 hex digits without hyphens.
            if (suffixPos > 0
                    && suffixPos < value.Length - 1
                    && Guid.TryParseExact(value.AsSpan(suffixPos + 1), "N", out _))
            {
                return value[..suffixPos];
            }

            return value;
        }

        /// <summary>
        /// True only when GetBasePatID removed a GUID suffix. Because the base is a prefix of the
        /// trimmed value, the two differ only if something was cut. Null or blank input gives
        /// false.
        /// </summary>
        public static bool IsDuplicatePatID(string patID)
        {
            var value = patID?.Trim();

            if (string.IsNullOrWhiteSpace(value))
                return false;

            var basePatID = GetBasePatID(value);

            return basePatID is not null && !string.Equals(basePatID, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank ID short-circuits to an empty result without any query. With includeDuplicates,
        /// the filter also catches IDs that carry a suffix after an underscore. The same WHERE
        /// clause is reused for all four tables because each has a PatID column.
        /// </summary>
        public PatientResult GetPatientData(string patID, bool includeDuplicates = true)
        {
            if (string.IsNullOrWhiteSpace(patID))
                return new PatientResult([], [], [], []);

            var normalizedPatID = patID.Trim();
            var patIDLiteral = Database.SQLString(normalizedPatID);
            // In SQL Server LIKE, "[_]" matches a literal underscore, so "P1[_]%" matches
            // "P1_anything" but not "P10". Unlike GetBasePatID, this accepts any suffix, not only
            // a GUID.
            var likeLiteral = Database.SQLString(normalizedPatID + "[_]%");
            var sqlPatFilter = includeDuplicates
                    ? $" where (PatID = {patIDLiteral} or PatID like {likeLiteral})"
                    : $" where PatID = {patIDLiteral}";

            // ToArray drains each reader before the next query starts, so only one DataImport is
            // open at a time.
            var patients = ReadPatients(sqlPatFilter).ToArray();
            var studies = ReadStudies(sqlPatFilter).ToArray();
            var series = ReadSeries(sqlPatFilter).ToArray();
            var instances = ReadInstances(sqlPatFilter).ToArray();

            return new PatientResult(patients, studies, series, instances);
        }

        /// <summary>
        /// Resolves an accession number to its studies, then fetches the patients by the studies'
        /// PatIDs and the series and instances by their StudyUIDs. Returns an empty result when the
        /// number is blank or no study matches.
        /// </summary>
        public PatientResult GetStudyData(string accessionNo)
        {
            if (string.IsNullOrWhiteSpace(accessionNo))
                return new PatientResult([], [], [], []);

            var sqlAccessionLiteral = Database.SQLString(accessionNo.Trim());
            var sqlStudyFilter = $" where AccessionNo={sqlAccessionLiteral}";
            var studies = ReadStudies(sqlStudyFilter).ToArray();

            if (studies.Length == 0)
                return new PatientResult([], [], [], []);

            // Blank PatIDs are dropped and duplicates removed case-insensitively, so studies for
            // "p1" and "P1" produce one IN entry.
            var patIDs = studies
                    .Select(s => (s.PatID ?? "").Trim())
                    .Where(p => p.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

            // Each ID is quoted via SQLString; the empty check avoids emitting "in ()", which is
            // not valid SQL.
            var patients = patIDs.Length == 0 ? [] : ReadPatients($" where PatID in ({string.Join(", ", patIDs.Select(p => Database.SQLString(p)))})").ToArray();

            // StudyUIDs are deduplicated with the default, case-sensitive string comparer, unlike
            // the PatIDs above.
            var studyUIDs = studies
                    .Select(s => (s.StudyUID ?? "").Trim())
                    .Where(p => p.Length > 0)
                    .Distinct()
                    .ToArray();

            sqlStudyFilter = $"where StudyUID in ({string.Join(", ", studyUIDs.Select(p => Database.SQLString(p)))})";

            // The filter string is always built, but it only runs when at least one StudyUID
            // exists, which again avoids an empty IN list.
            var series = studyUIDs.Length == 0 ? [] : ReadSeries(sqlStudyFilter).ToArray();
            var instances = studyUIDs.Length == 0 ? [] : ReadInstances(sqlStudyFilter).ToArray();

            return new PatientResult(patients, studies, series, instances);
        }

        /// <summary>
        /// Nests the flat GetStudyData result: instances are grouped by SeriesUID, series by
        /// StudyUID and studies by PatID, then assembled per patient. Key lookups use default
        /// string equality, so a study whose PatID differs in case from the patient row is not
        /// attached. Patients without studies get an empty list.
        /// </summary>
        public PatientResultTree GetStudyTree(string accessionNo)
        {
            var result = GetStudyData(accessionNo);
            if (result is null)
            {
                return new PatientResultTree([]);
            }

            // Rows with null keys are filtered out for instances and studies before ToDictionary.
            var instanceLookup = result.Instances.Where(i => i.SeriesUID != null).GroupBy(i => i.SeriesUID).ToDictionary(g => g.Key, g => g.ToList());
            var seriesLookup = result.Series.GroupBy(s => s.StudyUID).ToDictionary(g => g.Key, g => g.ToList());
            var studyLookup = result.Studies.Where(s => s.PatID != null).GroupBy(s => s.PatID).ToDictionary(g => g.Key, g => g.ToList());

            var nodes = new List<PatientNode>();

            foreach (var patient in result.Patients)
            {
                // A null PatID is looked up as "", which finds nothing because null-keyed studies
                // were excluded above; the patient then gets an empty study list.
                var studyNodes = studyLookup.GetValueOrDefault(patient.PatID ?? "", [])
                        .Select(study =>
                        {
                            var serieNodes = seriesLookup.GetValueOrDefault(study.StudyUID ?? "", [])
                                    .Select(serie =>
                                    {
                                        var instanceNodes = instanceLookup.GetValueOrDefault(serie.SeriesUID ?? "", []);
                                        return new SeriesNode(serie, instanceNodes);
                                    })
                                    .ToList();

                            return new StudyNode(study, serieNodes);
                        })
                        .ToList();

                var node = new PatientNode(patient, studyNodes);
                nodes.Add(node);
            }

            return new PatientResultTree(nodes);
        }

        /// <summary>
        /// Finds the newest instance with the given ImgNo in series that have ModalityType "DOC"
        /// and description "Report Document", within studies that match patID and accessionNo.
        /// Returns null if any required argument is blank or nothing matches.
        /// </summary>
        public Instance GetReportDocument(string patID, string accessionNo, string imgNo, string imgComments = null)
        {
            // Picks the latest AppendDate; First is only reached after the empty check below.
            Instance findMatching(IEnumerable<Instance> instances)
            {
                return instances.OrderByDescending(i => i.AppendDate).First();
            }

            if (string.IsNullOrWhiteSpace(patID) || string.IsNullOrWhiteSpace(accessionNo) || string.IsNullOrWhiteSpace(imgNo))
                return null;

            var matches = new List<Instance>();

            var sqlPatIDLiteral = Database.SQLString(patID.Trim());
            var sqlAccessionLiteral = Database.SQLString(accessionNo.Trim());
            var sqlImageNoLiteral = Database.SQLString(imgNo.Trim());
            var sqlDocLiteral = Database.SQLString("DOC");
            var sqlReportDocumentLiteral = Database.SQLString("Report Document");

            // Several studies can share a patient and accession number, so matches are collected
            // across all of them.
            var studies = ReadStudies(" where PatID=" + sqlPatIDLiteral + " AND AccessionNo=" + sqlAccessionLiteral).ToArray();

            foreach (var study in studies)
            {
                if (string.IsNullOrWhiteSpace(study.StudyUID))
                    continue;

                var sqlStudyUIDLiteral = Database.SQLString(study.StudyUID);

                var sqlSeriesFilter = $" where PatID={sqlPatIDLiteral} AND StudyUID={sqlStudyUIDLiteral} AND ModalityType={sqlDocLiteral} AND SeriesDescr={sqlReportDocumentLiteral}";

                var serie = ReadSeries(sqlSeriesFilter).ToArray();

                foreach (var series in serie)
                {
                    if (string.IsNullOrWhiteSpace(series.SeriesUID))
                        continue;

                    var sqlSeriesUIDLiteral = Database.SQLString(series.SeriesUID);

                    var sqlInstanceFilter = $" where PatID={sqlPatIDLiteral} AND StudyUID={sqlStudyUIDLiteral} AND SeriesUID={sqlSeriesUIDLiteral} AND ImgNo={sqlImageNoLiteral}";

                    // Instances without a file name are skipped, since the result is meant to
                    // point at a file.
                    var instances = ReadInstances(sqlInstanceFilter).Where(i => !string.IsNullOrWhiteSpace(i.FileName)).ToList();

                    foreach (var instance in instances)
                        matches.Add(instance);
                }
            }

            // Optional Präzisierung: wenn ImgComments übergeben wird, priorisiere Treffer mit passendem Kommentar.
            if (!string.IsNullOrWhiteSpace(imgComments))
            {
                // The comparison trims both sides and ignores case. If no match carries that
                // comment, the full match list is kept rather than returning null, so imgComments
                // only narrows the set and never empties it.
                var withComment = matches
                        .Where(i => string.Equals(i.ImgComments?.Trim(), imgComments.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToList();

                if (withComment.Count > 0)
                    matches = withComment;
            }

            if (matches.Count == 0)
                return null;

            return findMatching(matches);
        }

        /// <summary>
        /// For each study of the patient and accession number, collects Secondary Capture instances
        /// from any series plus Encapsulated PDF instances from series described "Order Document".
        /// Returns one of them by preference, or null on blank input or when there is no candidate.
        /// </summary>
        public Instance GetEinsendeschein(string patID, string accessionNo)
        {
            if (string.IsNullOrWhiteSpace(patID) || string.IsNullOrWhiteSpace(accessionNo))
                return null;

            // DICOM SOP Class UIDs
            string sopClassSecondaryCaptureImageStorage = "1.2.840.10008.5.1.4.1.1.7";
            string sopClassEncapsulatedPDFStorage = "1.2.840.10008.5.1.4.1.1.104.1";

            var matches = new List<Instance>();

            var sqlPatIDLiteral = Database.SQLString(patID.Trim());
            var sqlAccessionLiteral = Database.SQLString(accessionNo.Trim());

            var sqlOrderDocumentLiteral = Database.SQLString("Order Document");

            var studies = ReadStudies(" where PatID=" + sqlPatIDLiteral + " AND AccessionNo=" + sqlAccessionLiteral).ToArray();

            foreach (var study in studies)
            {
                if (string.IsNullOrWhiteSpace(study.StudyUID))
                    continue;

                var sqlStudyUIDLiteral = Database.SQLString(study.StudyUID);

                // A case-insensitive set, so the membership test below ignores case differences in
                // SeriesUID.
                var orderSeriesUIDs = ReadSeries($" where PatID={sqlPatIDLiteral} AND StudyUID={sqlStudyUIDLiteral} AND SeriesDescr={sqlOrderDocumentLiteral}")
                        .Where(s => !string.IsNullOrWhiteSpace(s.SeriesUID))
                        .Select(s => s.SeriesUID)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // All instances of the study are read once and filtered in memory, instead of one
                // query per series.
                var instances = ReadInstances(" where PatID=" + sqlPatIDLiteral + " AND StudyUID=" + sqlStudyUIDLiteral)
                        .Where(i => !string.IsNullOrWhiteSpace(i.FileName))
                        .Where(i =>
                                i.SOPClassUID == sopClassSecondaryCaptureImageStorage ||
                                (i.SOPClassUID == sopClassEncapsulatedPDFStorage && orderSeriesUIDs.Contains(i.SeriesUID)))
                        .ToList();

                foreach (var instance in instances)
                    matches.Add(instance);
            }

            if (matches.Count == 0)
                return null;

            // Ascending order, so the FirstOrDefault calls below take the earliest appended
            // instance of each class.
            matches = matches.OrderBy(i => i.AppendDate).ToList();

            Instance instanceBilder = matches
                .FirstOrDefault(s => s.SOPClassUID == sopClassSecondaryCaptureImageStorage);

            string fileNameBilder = instanceBilder?.FileName;
            bool existsFileBilder = instanceBilder != null && !string.IsNullOrWhiteSpace(fileNameBilder);

            Instance instancePdf = matches
                .FirstOrDefault(s => s.SOPClassUID == sopClassEncapsulatedPDFStorage);

            string fileNamePdf = instancePdf?.FileName;
            bool existsFilePdf = instancePdf != null && !string.IsNullOrWhiteSpace(fileNamePdf);

            // Preference order: a Secondary Capture whose file ends in ".pdf", then a PDF-class
            // instance whose file ends in ".pdf", then either one regardless of extension.
            // Example: a Secondary Capture "a.jpg" and a PDF instance "b.pdf" return the PDF
            // instance.
            if (existsFileBilder && fileNameBilder.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return instanceBilder;
            }

            if (existsFilePdf && fileNamePdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return instancePdf;
            }

            if (existsFileBilder)
                return instanceBilder;

            if (existsFilePdf)
                return instancePdf;

            return null;
        }
        /// <summary>
        /// Counts instances of the given modality per accession number in a single grouped query.
        /// Inputs are trimmed and deduplicated case-insensitively; e.g. ["A1", "a1", " B2 "]
        /// becomes ["A1", "B2"], bound to p0 and p1, with the modality in p2. Null or all-blank
        /// input returns an empty dictionary without querying.
        /// </summary>
        public Dictionary<string, int> CountInstances(
            IEnumerable<string> accessionNos,
            string modalityType = "SM",
            bool includeMissing = false)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            if (accessionNos == null)
                return counts;

            var normalizedAccessionNos = accessionNos
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => a.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            if (normalizedAccessionNos.Count == 0)
                return counts;

            // Parameterisierte Liste der Akzessionsnummern (p0, p1, …)
            var accessionParameterList = new System.Data.IDbDataParameter[normalizedAccessionNos.Count + 1];

            // The array has one slot per accession number plus one for the modality, which always
            // takes the last index n.
            for (int i = 0; i < normalizedAccessionNos.Count; i++)
            {
                var param = Database.GetParameter(i, FieldType.String, true);
                param.Value = normalizedAccessionNos[i];
                accessionParameterList[i] = param;
            }

            // Parameter für ModalityType (p{n})
            var modalityParam = Database.GetParameter(
                    normalizedAccessionNos.Count,
                    FieldType.String,
                    true);
            // A null modality is bound as an empty string.
            modalityParam.Value = (modalityType ?? string.Empty).Trim();
            accessionParameterList[normalizedAccessionNos.Count] = modalityParam;

            // "@p0, @p1, …"
            var paramNames = string.Join(", ",
                    Enumerable.Range(0, normalizedAccessionNos.Count)
                              .Select(i => Database.ParamNameSQL(i)));

            // Parametername des ModalityType, z.B. "@p{n}"
            var modalityParamName = Database.ParamNameSQL(normalizedAccessionNos.Count);

            // Eine große OUTER JOIN Kette (studies -> series -> instances) inkl. ModalityType-Filter
            var sql =
                "SELECT s.AccessionNo, COUNT(i.SeriesUID) AS Cnt " +
                "FROM studies s " +
                "LEFT JOIN series se ON se.StudyUID = s.StudyUID " +
                "AND se.ModalityType = " + modalityParamName + " " +
                "LEFT JOIN instances i ON i.SeriesUID = se.SeriesUID " +
                "WHERE s.AccessionNo IN (" + paramNames + ") " +
                "GROUP BY s.AccessionNo";

            // The modality test sits in the JOIN condition, not the WHERE clause, so studies
            // without a matching series still appear with Cnt 0. COUNT(i.SeriesUID) counts only
            // joined instance rows. Accession numbers with no study at all return no row.
            using (var reader = new DataImport(
                    Database,
                    DataImport.Modes.SQL,
                    sql,
                    null,
                    accessionParameterList))
            {
                while (reader.Read())
                {
                    var acc = reader.GetString(0)?.Trim(); // i.d.R. "AccessionNo"
                    if (string.IsNullOrWhiteSpace(acc))
                        continue;

                    // The dictionary ignores case, so a stored value in a different case still
                    // matches the input key; a later row with the same key overwrites the earlier
                    // one.
                    counts[acc] = reader.GetInt32(1);
                }
            }

            // -1 marks accession numbers with no study row, as distinct from 0 for a study with no
            // instances of the modality.
            if (includeMissing)
            {
                foreach (var acc in normalizedAccessionNos)
                {
                    if (!counts.ContainsKey(acc))
                        counts[acc] = -1;
                }
            }

            return counts;
        }

        /// <summary>
        /// Single-value wrapper; the lookup key is trimmed the same way as in the batch
        /// normalisation. A null or blank fallnr yields an empty dictionary and returns 0. A
        /// missing accession returns -1 only when includeMissing is set, and 0 otherwise.
        /// </summary>
        public int CountInstances(
            string fallnr,
            string modalityType = "SM",
            bool includeMissing = false)
        {
            int count;

            if (CountInstances(new[] { fallnr }, modalityType, includeMissing).
                    TryGetValue(fallnr?.Trim() ?? string.Empty, out count))
            {
                return count;
            }
            else
                return 0;
        }


        /// <summary>
        /// Returns the same result shape as the batch CountInstances. It is built from one studies
        /// query, one series query per study and one instances query per series, using literals
        /// quoted by doubling single quotes instead of parameters.
        /// </summary>
        public Dictionary<string, int> CountInstances_OLDSTYLE(
            IEnumerable<string> accessionNos,
            string modalityType = "SM",
            bool includeMissing = false)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            if (accessionNos is null)
                return counts;

            var normalizedAccessionNos = accessionNos
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            if (normalizedAccessionNos.Count == 0)
                return counts;

            // Each value is wrapped in single quotes with embedded quotes doubled, e.g. O'1
            // becomes 'O''1'.
            var accessionNoInList = string.Join(", ",
                    normalizedAccessionNos.Select(n => "'" + n.Replace("'", "''") + "'"));

            string sqlWhereStudies = " WHERE [AccessionNo] IN (" + accessionNoInList + ")";

            foreach (var study in ReadStudies(sqlWhereStudies))
            {
                int count_instances = 0;

                // A study with a blank StudyUID adds no key, so with includeMissing its accession
                // number may end up as -1.
                if (string.IsNullOrWhiteSpace(study.StudyUID) != true)
                {
                    var studyUIDLiteral = "'" + study.StudyUID.Replace("'", "''") + "'";
                    var modalityLiteral = "'" + (modalityType?.Trim() ?? string.Empty).Replace("'", "''") + "'";

                    string sqlWhereSeries = " where StudyUID=" + studyUIDLiteral + " AND ModalityType=" + modalityLiteral;
                    string sqlWhereInstances;

                    var series = ReadSeries(sqlWhereSeries);

                    foreach (var serie in series)
                    {
                        if (string.IsNullOrWhiteSpace(serie.SeriesUID) != true)
                        {
                            sqlWhereInstances = " where StudyUID=" + studyUIDLiteral + " AND SeriesUID='" + serie.SeriesUID.Replace("'", "''") + "'";

                            var instances = ReadInstances(sqlWhereInstances);

                            // Count() enumerates the lazy reader to the end, which also disposes
                            // it.
                            count_instances += instances.Count();
                        }
                    }

                    // Several studies can share an accession number, so each study's count is
                    // added to what is already stored; TryGetValue leaves existing at 0 for the
                    // first one. Unlike the join version, the key is study.AccessionNo as stored,
                    // untrimmed.
                    int existing;
                    counts.TryGetValue(study.AccessionNo, out existing);

                    counts[study.AccessionNo] = count_instances + existing;
                }
            }

            // Uses the same -1 marker as CountInstances for accession numbers that produced no
            // entry.
            if (includeMissing)
            {
                foreach (var acc in normalizedAccessionNos)
                {
                    if (!counts.ContainsKey(acc))
                        counts[acc] = -1;
                }
            }

            return counts;
        }
    }
}
