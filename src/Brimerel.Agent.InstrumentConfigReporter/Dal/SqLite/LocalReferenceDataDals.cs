/*
 * Caches two reference lists: symptom codes as one JSON text per material id, and the file
 * extensions treated as risky. The extension DAL replaces its whole table in one transaction. It
 * answers lookups by reducing names, paths or separated lists to bare extensions and counting
 * matching rows. The NOCASE key makes "EXE" and "exe" the same entry.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Newtonsoft.Json;
using SymptomCodeModel = Brimerel.ICSCommon.Model.SymptomCode.SymptomCode;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>Symptom codes fetched from the cloud, one JSON row per material id.</summary>
    public class LocalSymptomCodeDal : LocalDalBase, ILocalSymptomCodeDal
    {
        public LocalSymptomCodeDal(SQLiteConnection connection) : base(connection)
        {
        }

        public void Save(string materialId, SymptomCodeModel symptomCode)
        {
            // A null material id is stored under the empty string, as in Get, so a null save and a
            // null load reach the same row. REPLACE overwrites the earlier codes.
            Execute("INSERT OR REPLACE INTO SymptomCode (MaterialId, Codes, UpdatedUtc) VALUES (@m, @c, @t)",
                ("@m", materialId ?? string.Empty), ("@c", JsonConvert.SerializeObject(symptomCode)), ("@t", Now()));
        }

        public SymptomCodeModel Get(string materialId)
        {
            var json = Scalar("SELECT Codes FROM SymptomCode WHERE MaterialId = @m", ("@m", materialId ?? string.Empty)) as string;
            // Returns null when the id is unknown or its Codes text is blank.
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<SymptomCodeModel>(json);
        }

        public List<string> GetMaterialIds()
        {
            return Query("SELECT MaterialId FROM SymptomCode ORDER BY MaterialId", r => Str(r, "MaterialId"));
        }
    }

    /// <summary>File extensions that must not be uploaded or shared (list from the cloud inventory).</summary>
    public class LocalFileExtensionsDal : LocalDalBase, ILocalFileExtensionsDal
    {
        /// <summary>
        /// Lets one string carry several names. For example, "a.txt|b.exe;c" splits into three
        /// items.
        /// </summary>
        private static readonly char[] ListSeparators = { '|', ';', ',', '\r', '\n' };

        public LocalFileExtensionsDal(SQLiteConnection connection) : base(connection)
        {
        }

        public bool CheckForRiskyFileExtensions(string fileNameOrList)
        {
            if (string.IsNullOrWhiteSpace(fileNameOrList))
            {
                return false;
            }

            // Traced example: "report.pdf;setup.EXE;exe" gives pdf, EXE and exe, and the
            // case-insensitive Distinct leaves pdf and EXE. Empty results, such as a path with no
            // dot, are dropped.
            var extensions = fileNameOrList.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(ExtensionOf)
                .Where(e => e.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Runs one COUNT query per extension, and Any stops at the first hit. The NOCASE
            // column matches EXE against a stored exe.
            return extensions.Any(e => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM RiskyFileExtension WHERE Extension = @e", ("@e", e))) > 0);
        }

        /// <summary>"exe", ".exe", "setup.exe" and "C:\x\setup.exe" all give "exe".</summary>
        private static string ExtensionOf(string item)
        {
            var text = item.Trim().Trim('"');
            // LastIndexOfAny returns -1 when there is no slash, so the +1 keeps the whole text.
            var name = text.Substring(text.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var dot = name.LastIndexOf('.');
            if (dot < 0)
            {
                // a bare word is taken as an extension, a path without one has none
                return name == text ? name : string.Empty;
            }

            // Takes everything after the last dot. "archive.tar.gz" gives "gz", and "name." gives
            // "", which the caller drops.
            return name.Substring(dot + 1).Trim();
        }

        public void InsertFileExtensions(IEnumerable<string> extensions)
        {
            // Turns entries such as "*.exe", ".exe" and " exe " into "exe". Blank entries are
            // skipped, and duplicates that differ only in case keep the first spelling.
            var values = (extensions ?? Enumerable.Empty<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().TrimStart('*').TrimStart('.'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            InTransaction(() =>
            {
                // The whole table is replaced inside the transaction. A null or empty list leaves
                // it empty until LocalAgentDbSchema.Create reseeds the defaults on a later open.
                Execute("DELETE FROM RiskyFileExtension");
                values.ForEach(e => Execute("INSERT OR IGNORE INTO RiskyFileExtension (Extension) VALUES (@e)", ("@e", e)));
            });
        }
    }
}
