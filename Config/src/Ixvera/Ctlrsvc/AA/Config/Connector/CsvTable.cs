using Ixvera.IFace.Aai;
using Ixvera.Proglibs.Dus;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixvera.Ctlrsvc.AA.Config.Connector
{

    /// <summary>
    /// Class handling parsing csv files as a <see cref="DataTable"/>
    /// </summary>
    public class CsvTable : DataTable
    {
        /// <summary>
        /// Zero or negative means the column count grows with the widest line read; a positive
        /// value pre-creates that many columns and also limits which fields Write quotes.
        /// </summary>
        private readonly int _mMaxParsedFields; // Max number of fields <= 0 = unlimited
        private static readonly char[] FIELDSEPARATORS = new[] { ';', ',' };
        /// <summary>
        /// QUOTE is a const, so using it in this static initializer is valid even though it is
        /// declared below.
        /// </summary>
        private static readonly char[] FIELDSEPARATORS_OR_QUOTE = new[] { ';', ',', QUOTE };
        private const char QUOTE = '"';
        private const string OUTPUT_FIELDSEPARATOR = ",";

        /// <summary>
        /// Amount of entries (rows) in this instance
        /// </summary>
        public int Size => Rows.Count;

        /// <summary>
        /// With maxParsedFields 3 the table starts with three unnamed columns, matching the
        /// ruid,address,comment header written for an empty table.
        /// </summary>
        public CsvTable(int maxParsedFields = 0)
        {
            _mMaxParsedFields = maxParsedFields;
            if(maxParsedFields > 0)
            {
                for (int i = 0; i < maxParsedFields; i++)
                    Columns.Add();
            }
        }

        /// <summary>
        /// Reads data from a CSV file to the current DataTable
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="minNrOfFields"></param>
        /// <returns>Result indicating any errors</returns>
        public Result Read(string filepath, int minNrOfFields = 1)
        {
            var result = Result.Success;
            try
            {
                // The second argument lets a byte order mark choose the encoding instead of the
                // default UTF-8.
                using (var sr = new StreamReader(filepath, true))
                {
                    // Peek returns -1 at end of file, and also 0 if the next character is NUL, so
                    // reading stops at either; the first failed row also ends the loop.
                    while (sr.Peek() > 0 && result == Result.Success)
                    {
                        // Whitespace-only lines become empty here and are skipped without adding a
                        // row.
                        var line = sr.ReadLine().Trim(); // Trim any whitespaces

                        int fieldIndex = 0; // How many of the expected fields are returned (0..._mMaxParsedFields - 1)
                        var row = NewRow();
                        if (!string.IsNullOrEmpty(line) && !string.IsNullOrWhiteSpace(line))
                        {
                            // Both ';' and ',' split fields, so a line may mix them; a separator
                            // inside quotes (after an even number of quotes) does not.
                            var fields = Regex.Split(line, "(?<=^(?:[^\"]*\"[^\"]*\")*[^\"]*)[" + new string(FIELDSEPARATORS) + "]");

                            // Add missing columns for fields
                            if (fields.Length > 0 && Columns.Count == 0 || Columns.Count < fields.Length)
                            {
                                // This adds the columns the fields lack; the row is recreated so
                                // it has the new schema.
                                for (int i = Columns.Count; i < fields.Length; i++)
                                {
                                    Columns.Add();
                                    row = NewRow();
                                }
                            }

                            foreach (var @field in fields)
                            {
                                //Check if this field contains a quote "
                                if (@field.IndexOf(QUOTE) > -1)
                                {
                                    // Only the text between the first and second quote is kept;
                                    // anything outside them in the same field is dropped.
                                    var quoteStart = @field.IndexOf(QUOTE);
                                    var quoteEnd = @field.IndexOf(QUOTE, quoteStart + 1);
                                    if (quoteEnd == -1)
                                    {
                                        Dus.Trace1($"Unmatched \" at column {quoteStart}: [{line}]");
                                        result = Result.Error_UnterminatedQuote;
                                        // The failed field is skipped without advancing
                                        // fieldIndex, and the row is not added because result is
                                        // no longer Success.
                                        continue;
                                    }
                                    var parsedField = @field.Substring(quoteStart + 1, quoteEnd - (quoteStart + 1));
                                    row[fieldIndex] = parsedField;
                                }
                                else
                                {
                                    row[fieldIndex] = @field;
                                }
                                fieldIndex++;
                            }

                            if (result == Result.Success)
                            {
                                // fieldIndex counts the parsed fields, not the columns.
                                if (fieldIndex < minNrOfFields)
                                {
                                    Dus.Trace1($"Less than %d fields on row {minNrOfFields} [{Size + 1}]");
                                    result = Result.Error_UnterminatedQuote;
                                    // This continue exits the loop, because result is no longer
                                    // Success.
                                    continue;
                                }
                                Rows.Add(row);
                            }
                        }
                    }
                }
            }
            catch (IOException e)
            {
                Dus.Trace1($"Error reading CSV file \"{filepath}\": {e.Message}");
                // Only IOException is mapped to a result; rows read before the error stay in the
                // table.
                result = Result.Error_ErrorReadingFile;
            }
            return result;
        }

        /// <summary>
        /// Writes all stored data to a CSV file
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns>Result indicating any errors</returns>
        public Result Write(string filepath)
        {
            var result = Result.Success;
            try
            {
                // The file is overwritten, not appended to.
                using (var sw = new StreamWriter(filepath))
                {
                    var fileContent = new StringBuilder();

                    if (Rows.Count == 0)
                    {
                        // Only an empty table gets this header; a read-back table treats a header
                        // line as an ordinary row.
                        fileContent.AppendLine("ruid,address,comment"); // Add header so user knows how to fill it in
                    }

                    foreach (DataRow row in Rows)
                    {
                        var fields = row.ItemArray.Select(field => field.ToString()).ToArray();

                        for (int i = 0; i < fields.Length; i++)
                        {
                            // With _mMaxParsedFields at zero or below any field may be quoted.
                            if (_mMaxParsedFields <= 0 || i < _mMaxParsedFields)
                            {
                                // If the field contains any separator-characters they need to be wrapped in quotes
                                foreach (var c in FIELDSEPARATORS_OR_QUOTE)
                                {
                                    // The whole field is wrapped once, so "a,b;c" becomes
                                    // "\"a,b;c\"".
                                    var indexOfSeparator = fields[i].IndexOf(c);
                                    if (indexOfSeparator > -1)
                                    {
                                        fields[i] = QUOTE + fields[i] + QUOTE;
                                        break;
                                    }
                                }
                            }
                        }

                        // TrimEnd removes trailing separators left by empty trailing fields, so
                        // short rows are written without padding commas.
                        fileContent.AppendLine(string.Join(OUTPUT_FIELDSEPARATOR, fields).TrimEnd(','));
                    }
                    
                    // WriteLine adds one more line ending after the last row's own, leaving a
                    // blank line at the end of the file.
                    sw.WriteLine(fileContent.ToString());

                }
            }
            catch (IOException e)
            {
                Dus.Trace1($"Error writing CSV file \"{filepath}\": {e.Message}");
                result = Result.Error_ErrorWritingFile;
            }

            return result;
        }
    }
}
