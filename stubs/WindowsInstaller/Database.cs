// Stand-in for Windows Installer's Database and View: reads real .msi files by handing on to
// msitools (`msiinfo export <file> <table>`). Answers queries of the form
// SELECT <columns> FROM <table> WHERE <column>=?
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum DatabaseOpenMode
    {
        ReadOnly
    }

    public class Database : IDisposable
    {
        /// <summary>
        /// The open mode is ignored here, and the file is only read through msiinfo when a view
        /// executes.
        /// </summary>
        public Database(string filePath, DatabaseOpenMode mode)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Installer database not found", filePath);
            _filePath = filePath;
        }

        private readonly string _filePath;

        public View OpenView(string sql)
        {
            return new View(this, sql);
        }

        /// <summary>
        /// The rows of a table: the first item holds the column names.
        /// </summary>
        internal List<string[]> ExportTable(string table)
        {
            var start = new ProcessStartInfo("msiinfo", $"export \"{_filePath}\" {table}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"msiinfo could not export {table}: {error}");
                var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // an exported table holds the column names, their types, then the table's keys, then the rows
                return lines.Take(1).Concat(lines.Skip(3)).Select(line => line.Split('\t')).ToList();
            }
        }

        /// <summary>
        /// Nothing is released here, unlike Windows Installer, where Dispose closes the database
        /// handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class View : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+`?(?<table>\w+)`?\s+WHERE\s+`?(?<column>\w+)`?\s*=\s*\?\s*$",
            RegexOptions.IgnoreCase);

        private readonly Database _database;
        private readonly Match _query;
        private Queue<Record> _rows = new Queue<Record>();

        /// <summary>
        /// Only SELECT ... FROM ... WHERE column=? is taken here and any other query throws, where
        /// Windows Installer accepts its whole SQL subset.
        /// </summary>
        internal View(Database database, string sql)
        {
            _query = Query.Match(sql);
            if (!_query.Success)
                throw new NotSupportedException("Unsupported query: " + sql);
            _database = database;
        }

        public void Execute(Record executeParams)
        {
            var rows = _database.ExportTable(_query.Groups["table"].Value);
            var names = rows[0].ToList();
            var columns = _query.Groups["columns"].Value.Split(',').Select(c => names.IndexOf(c.Trim().Trim('`'))).ToArray();
            var where = names.IndexOf(_query.Groups["column"].Value);
            if (columns.Contains(-1) || where < 0)
                throw new InvalidOperationException("Unknown column in: " + _query.Value);
            var value = executeParams.GetString(1);
            _rows = new Queue<Record>(rows.Skip(1)
                .Where(row => row.Length > where && row[where] == value)
                .Select(row => new Record(columns.Select(c => (object)(c < row.Length ? row[c] : "")).ToArray())));
        }

        /// <summary>
        /// The next row that Execute found; null at the end.
        /// </summary>
        public Record Fetch()
        {
            return _rows.Count > 0 ? _rows.Dequeue() : null;
        }

        public void Dispose()
        {
        }
    }
}
