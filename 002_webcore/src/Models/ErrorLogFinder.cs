/*
 * Looks up the text logged for an error id in the application's daily log file. WithDate and
 * WithErrorId must both be called before the search, which reads the file, finds the first line
 * containing the id and returns the lines after it up to the next log entry. TryFindErrorFromLog
 * wraps that search and turns any failure into null.
 */
using Allabex.Core;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace web_core.Models
{
    public class ErrorLogFinder
    {
        private DateTime _errorDate;
        private string _errorId;
        private string _logFilePath;

        public ErrorLogFinder WithDate(DateTime date)
        {
            _errorDate = date;
            var appDir = Directory.GetParent(ApplicationContext.Current.StartupPath).FullName;
            // The file is named log-yyyyMMdd.txt in a logs folder beside the startup folder, so
            // the date selects exactly one day's file.
            var logFilePath = Path.Combine(appDir, "logs", $"log-{date.ToString("yyyyMMdd")}.txt");
            _logFilePath = Path.GetFullPath(logFilePath);
            return this;
        }

        public ErrorLogFinder WithErrorId(string errorId)
        {
            _errorId = errorId;
            return this;
        }

        public async Task<string> TryFindErrorFromLog()
        {
            try
            {
                return await FindErrorFromLog();
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> FindErrorFromLog()
        {
            ValidateParameters();
            var logLines = await GetLogFileLines();
            if (logLines == null || logLines.Length == 0)
            {
                return null;
            }

            var logLineRegExp = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \W{1}\d{2}:\d{2} \[\w{1,3}\].*$");
            var errorLineRegExp = new Regex(@"^.*" + _errorId + @".*$");
            // The first line containing the id marks the error. That line itself is not copied,
            // only the lines after it.
            var startLine = Array.FindIndex(logLines, line => errorLineRegExp.Match(line).Value != String.Empty);
            if (startLine == -1)
            {
                return null;
            }

            var errorText = $"Error Id: {_errorId}{Environment.NewLine}";
            for (var i = startLine + 1; i < logLines.Length; i++)
            {
                var line = logLines[i];
                // A line that starts like a new entry (timestamp with milliseconds, offset, and a
                // level of one to three word characters in brackets) ends the error text, so
                // multi-line details such as stack traces are collected.
                if (logLineRegExp.Match(line).Value != String.Empty)
                {
                    break;
                }

                errorText += line + Environment.NewLine;
            }

            return errorText;
        }

        private void ValidateParameters()
        {
            if (_errorDate == null || _errorId == null)
            {
                throw new Exception("error date and error id is required");
            }

            // An id that is not a valid Guid fails here. Requiring a Guid also keeps regex syntax
            // out of the search pattern built from the id.
            Guid.TryParse(_errorId, out var parsedGuid);
            if (parsedGuid == Guid.Empty)
            {
                throw new Exception("error id is invalid");
            }
        }

        private async Task<string[]> GetLogFileLines()
        {
            if (!System.IO.File.Exists(_logFilePath))
            {
                return null;
            }

            // ReadWrite sharing lets the file be read while the logger still has it open for
            // writing.
            using var stream = System.IO.File.Open(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var streamReader = new StreamReader(stream);
            var logText = await streamReader.ReadToEndAsync();
            return logText.Split(Environment.NewLine);
        }

    }
}
