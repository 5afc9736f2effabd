/*
 * Runs report procedures on the database and shapes their results for the web report service. Each
 * public entry point first turns the request into a procedure parameter string with
 * GenerateProcedureParameters. It then optionally prefixes the batch with a session value built by
 * GenerateKbpQuery, executes the batch through SqlService, and hands the first table to
 * Utils.GetReportDataFromDataTable with the request's end period. The constructor entry points
 * first reshape the result through ModifyData, which picks a grouped, type-distributed or tree
 * layout from IncomingParameters. The request object is shared state: parameter generation can
 * overwrite its endPeriod, so it runs before the result is converted.
 */
using System;
using Allabex.Core.Logging;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Allabex.MSS.Web.ReportService
{
    public static class RDService
    {
        /// <summary>
        /// Генерация строки с параметрами хранимой процедуры
        /// </summary>
        /// <param name="cParams">Строка с параметрами, если не задана, то она генерится через свойства reportQuery</param>
        /// <param name="reportQuery">Данные о текущем запросе</param>
        /// <returns>Строка для параметров хранимой процедуры</returns>
        private static string GenerateProcedureParameters(string cParams, ReportQuery reportQuery)
        {
            // cParams has the form names@types@values, each part a comma-separated list of equal
            // length; type "1" marks a quoted string value and any other type an unquoted number.
            var newCParams = cParams;

            // Only when no cParams is given are they built from the period; with neither date set
            // newCParams stays null, which like an empty string yields null below.
            if (string.IsNullOrEmpty(cParams))
            {
                try
                {
                    if (!string.IsNullOrEmpty(reportQuery.beginPeriod) || !string.IsNullOrEmpty(reportQuery.endPeriod))
                    {
                        // With both dates set to B and E the string becomes dDate1,dDate2@1,1@B,E,
                        // which the loop below turns into @dDate1='B',@dDate2='E'.
                        if (!string.IsNullOrEmpty(reportQuery.beginPeriod) && !string.IsNullOrEmpty(reportQuery.endPeriod))
                            newCParams = $"dDate1,dDate2@1,1@{reportQuery.beginPeriod},{reportQuery.endPeriod}";
                        else if (!string.IsNullOrEmpty(reportQuery.beginPeriod))
                            newCParams = $"dDate1@1@{reportQuery.beginPeriod}";
                        else
                            newCParams = $"dDate2@1@{reportQuery.endPeriod}";
                    }
                }
                catch (Exception exc)
                {
                    // Any failure while building the string is logged, and generation ends with
                    // null instead of throwing.
                    Loggers.Main.Error(exc.Message, exc);

                    return null;
                }
            }

            var result = new List<string>();

            // Splitting on '@' must give exactly three parts, so a stray '@' in a value or a
            // missing section returns null.
            var p = (newCParams ?? string.Empty).Split('@');

            if (p.Length != 3)
                return null;

            var names = p[0].Split(',');
            var types = p[1].Split(',');
            var values = p[2].Split(',');

            // A comma inside a value adds an element to one list only, so the counts differ and
            // the whole string is rejected.
            if (names.Length != types.Length || types.Length != values.Length)
                return null;

            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                var type = types[i];
                var value = values[i];

                // Placeholders are replaced before the checks: dateBegin and dateEnd take the
                // request's period, and dateCur takes today's date through Utils.DateToYMD.
                if (value == "dateBegin")
                    value = reportQuery.beginPeriod;

                if (value == "dateEnd")
                    value = reportQuery.endPeriod;

                // dateWorkPrev also writes the resolved date back into endPeriod through its
                // parsing setter, and callers read endPeriod after this to convert the result, so
                // the report sees that date.
                if (value == "dateWorkPrev")
                {
                    value = Utils.GetPreviousWorkDate();
                    reportQuery.endPeriod = value;
                }

                if (value == "dateCur")
                    value = Utils.DateToYMD(DateTime.Now);
                
                // A placeholder for an unset period resolves to null and is sent as an empty
                // value.
                if (value == null)
                    value = string.Empty;

                // Names are checked after substitution; one bad name rejects the whole string,
                // since the name is written into the output unquoted.
                if (!IsParameterName(name))
                    return null;

                // A non-string value must parse as an invariant-culture decimal, for example 12.5
                // or -3e2; an empty one passes and yields @name= with nothing after it.
                if (type != "1" && value.Length > 0 && !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return null;

                // String values are wrapped in single quotes with inner quotes doubled, so a'b
                // becomes 'a''b'; numbers are written as given.
                var res = "@" + name + "=" + (type == "1" ? "'" : "") + value.Replace("'", "''") + (type == "1" ? "'" : "");

                result.Add(res);
            }

            // Pieces are joined with commas in the order the names were given.
            return string.Join(",", result);
        }

        /// <summary>
        /// Accepts a non-empty name made only of letters, digits, '_', '#' or '$';
        /// char.IsLetterOrDigit admits non-Latin letters too.
        /// </summary>
        private static bool IsParameterName(string name)
        {
            return !string.IsNullOrEmpty(name)
                   && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$');
        }

        /// <summary>
        /// ModifyType 0 picks the grouped layout, 2 the layout with one column per value type, and
        /// any other value the tree. The last two carry the name column followed by the string
        /// columns into the result as text columns, while the grouped layout takes the name column
        /// only.
        /// </summary>
        private static DataSet ModifyData(DataSet source, IncomingParameters parameters)
        {
            if (parameters.ModifyType == 0)
                return GenerateGroupedReport(source, parameters.GroupedColumn, parameters.NameColumn, parameters.ValuesColumns);
            else
            {
                var crossColumns = new List<string>();

                if (parameters.NameColumn != null)
                    crossColumns.Add(parameters.NameColumn);

                if (parameters.StringsColumns != null && parameters.StringsColumns.Any())
                    crossColumns.AddRange(parameters.StringsColumns);

                return parameters.ModifyType == 2
                    ? GenerateValuesTypeReport(source, parameters.GroupedColumn, parameters.ValuesTypeColumn, parameters.ValuesColumns, crossColumns.ToArray())
                    : GenerateTreeReport(source, parameters.TreeColumns, parameters.ValuesTypeColumn, parameters.ValuesColumns, crossColumns.ToArray());
            }
        }

        /// <summary>
        /// Concatenates each level's counter as at least four zero-padded digits, so counters 1,2,0
        /// give 000100020000; a counter above 9999 takes more digits and the codes lose their fixed
        /// width.
        /// </summary>
        private static string GetTreeCode(IEnumerable<int> treeCode)
        {
            return treeCode.Aggregate("", (current, t) => current + t.ToString("D4"));
        }
        /// <summary>
        /// Clears the counter, last seen value and open node row for the given level and every
        /// deeper one, so deeper levels restart numbering at 1 under a new parent.
        /// </summary>
        private static void ResetTree(int[] treeCode, string[] treeValues, DataRow[] treeDataRows, int level)
        {
            for (var i = level; i < treeCode.Length; i++)
            {
                treeCode[i] = 0;
                treeValues[i] = null;
                treeDataRows[i] = null;
            }
        }

        /// <summary>
        /// Sorts rows by the grouped column and folds each run of rows with the same value,
        /// compared as text, into one result row. The first row of a run supplies the name and
        /// starting values, and later rows add their non-null values, a null accumulator being set
        /// to 0 first. Rows (A, 1, null) and (A, 2, 3) give (name, 3, 3), while a one-row group
        /// keeps its nulls.
        /// </summary>
        private static DataSet GenerateGroupedReport(DataSet sourceDS, string groupedColumn, string nameColumn, string[] valuesColumns)
        {
            DataRow current = null;
            string currentValue = null;

            // Select with an empty filter returns all rows in sort order; the sort follows the
            // column's data type, while runs are compared by ToString.
            var sourceTable = sourceDS.Tables[0].Select("", groupedColumn + " asc");

            //Генерация результирующей выборки
            DataSet resultDS = new DataSet();
            resultDS.Tables.Add();
            resultDS.Tables[0].Columns.Add(nameColumn, typeof(string));
            foreach (var valuesColumn in valuesColumns)
                resultDS.Tables[0].Columns.Add(valuesColumn, typeof(decimal));

            foreach (var row in sourceTable)
            {
                var newValue = row[groupedColumn].ToString();

                // A row enters the table only once its run is over, when the next run starts or
                // after the loop.
                if (current == null || currentValue != newValue)
                {
                    if (current != null)
                        resultDS.Tables[0].Rows.Add(current);

                    current = resultDS.Tables[0].NewRow();
                    currentValue = newValue;

                    current[nameColumn] = row[nameColumn];
                    foreach (string valuesColumn in valuesColumns)
                        current[valuesColumn] = row[valuesColumn];
                }
                else
                {
                    foreach (string valuesColumn in valuesColumns)
                    {
                        if (current[valuesColumn] == DBNull.Value)
                            current[valuesColumn] = 0;

                        if (row[valuesColumn] != DBNull.Value)
                            current[valuesColumn] = Convert.ToDouble(current[valuesColumn]) + Convert.ToDouble(row[valuesColumn]);
                    }
                }
            }

            if (current != null)
                resultDS.Tables[0].Rows.Add(current);

            return resultDS;
        }
        /// <summary>
        /// Builds one row per group of the grouped column and one decimal column per distinct
        /// non-empty value of the type column, then sums the first values column into the column of
        /// each row's type.
        /// </summary>
        private static DataSet GenerateValuesTypeReport(DataSet sourceDS, string groupedColumn, string valuesTypeColumn, string[] valuesColumns, string[] crossColumns = null)
        {
            var valuesTypeDictionary = new Dictionary<string, string>();

            // This first pass, in source order, numbers types by first appearance: types Plan then
            // Fact become COL0 and COL1, each captioned with its type text.
            foreach (DataRow row in sourceDS.Tables[0].Rows)
            {
                if (row[valuesTypeColumn] == DBNull.Value)
                    continue;

                var valueType = row[valuesTypeColumn].ToString();

                if (string.IsNullOrEmpty(valueType) || valuesTypeDictionary.ContainsKey(valueType))
                    continue;

                valuesTypeDictionary.Add(valueType, $"COL{valuesTypeDictionary.Values.Count}");
            }

            DataSet resultDS = new DataSet();
            resultDS.Tables.Add();

            if (crossColumns != null)
            {
                foreach (var cross in crossColumns)
                    resultDS.Tables[0].Columns.Add(cross, typeof(string));
            }

            foreach (var valueType in valuesTypeDictionary.Keys)
            {
                string columnName = valuesTypeDictionary[valueType];
                var column = new DataColumn(columnName, typeof(decimal)) { Caption = valueType };

                resultDS.Tables[0].Columns.Add(column);
            }

            DataRow current = null;
            string currentValue = null;

            var sourceTable = sourceDS.Tables[0].Select("", groupedColumn + " asc");

            foreach (DataRow row in sourceTable)
            {
                string newValueCode = row[groupedColumn].ToString();

                // Unlike the grouped layout, each row is added as soon as its group starts and
                // filled in place; cross columns come from the group's first row and every type
                // column starts at 0.
                if (current == null || currentValue != newValueCode)
                {
                    current = resultDS.Tables[0].NewRow();

                    if (crossColumns != null)
                    {
                        foreach (var cross in crossColumns)
                            current[cross] = row[cross];
                    }

                    foreach (string value in valuesTypeDictionary.Values)
                        current[value] = 0;

                    resultDS.Tables[0].Rows.Add(current);

                    currentValue = newValueCode;
                }

                object valueType = row[valuesTypeColumn];

                // A row with a null or unknown type still opens its group but adds nothing.
                if (valueType == null || valueType == DBNull.Value || !valuesTypeDictionary.ContainsKey(valueType.ToString() ?? string.Empty))
                {
                    continue;
                }

                var realColumnName = valuesTypeDictionary[valueType.ToString() ?? string.Empty];

                // Only valuesColumns[0] is summed; its text is parsed with the current culture,
                // and values that do not parse are skipped.
                if (double.TryParse(row[valuesColumns[0]].ToString(), out var cellValue))
                    current[realColumnName] = Convert.ToDouble(current[realColumnName]) + cellValue;
            }

            return resultDS;
        }
        /// <summary>
        /// Builds a tree with one level per tree column: rows are sorted by all tree columns, and a
        /// node row is opened at each level whose value changes, with its code from GetTreeCode.
        /// Each source row's values are then added to the open node of every level, so a node holds
        /// the total of its subtree. With tree columns Region, City and rows (R1, C1, 5), (R1, C2,
        /// 3), the nodes are 00010000 R1 = 8, 00010001 C1 = 5 and 00010002 C2 = 3, in that order.
        /// </summary>
        private static DataSet GenerateTreeReport(DataSet sourceDS, string[] treeColumns, string valuesTypeColumn, string[] valuesColumns, string[] crossColumns = null)
        {
            // Per level: the running counter, the last value seen, and the node row currently
            // open.
            var treeCode = new int[treeColumns.Length];
            var treeValues = new string[treeColumns.Length];
            var bottomRows = new DataRow[treeColumns.Length];

            ResetTree(treeCode, treeValues, bottomRows, 0);

            var valuesTypeDictionary = new Dictionary<string, string>();

            // Without a type column each values column becomes its own COLn in the given order; a
            // name listed twice makes Dictionary.Add throw.
            if (string.IsNullOrEmpty(valuesTypeColumn))
            {
                int i = 0;
                foreach (var value in valuesColumns)
                    valuesTypeDictionary.Add(value, $"COL{i++}");
            }
            else
            {
                // Otherwise distinct non-empty types, in source order of first appearance, become
                // COL0, COL1 and so on.
                foreach (DataRow row in sourceDS.Tables[0].Rows)
                {
                    if (row[valuesTypeColumn] == DBNull.Value)
                        continue;

                    var valueType = row[valuesTypeColumn].ToString();

                    if (string.IsNullOrEmpty(valueType) || valuesTypeDictionary.ContainsKey(valueType))
                        continue;

                    valuesTypeDictionary.Add(valueType, $"COL{valuesTypeDictionary.Values.Count}");
                }
            }

            DataSet resultDS = new DataSet();
            resultDS.Tables.Add();

            resultDS.Tables[0].Columns.Add("treecode", typeof(string));
            resultDS.Tables[0].Columns.Add("name", typeof(string));

            if (crossColumns != null)
            {
                foreach (var cross in crossColumns)
                    resultDS.Tables[0].Columns.Add(cross, typeof(string));
            }

            foreach (string valueType in valuesTypeDictionary.Keys)
            {
                string columnName = valuesTypeDictionary[valueType];
                var column = new DataColumn(columnName, typeof(decimal)) { Caption = valueType };

                resultDS.Tables[0].Columns.Add(column);
            }

            // For tree columns A and B the sort expression is A asc, B asc, so parents come before
            // children.
            var sourceTable = sourceDS.Tables[0].Select("", string.Join(" asc, ", treeColumns) + " asc");

            foreach (var row in sourceTable)
            {
                for (int i = 0; i < treeColumns.Length; i++)
                {
                    var sourceTreeColumn = treeColumns[i];
                    // Cells are compared as the text the node is named with, so numbers, dates and
                    // empty cells open nodes as strings do.
                    var currentHeadValue = row[sourceTreeColumn].ToString();

                    // A value equal to the last one at this level keeps the open node. Any change
                    // above cleared deeper levels to null, and a cell's text is never null, so
                    // those levels always open new nodes.
                    if (treeValues[i] == currentHeadValue) //если данные найдены
                        continue;

                    treeCode[i]++; //увеличиваем код
                    ResetTree(treeCode, treeValues, bottomRows, i + 1); //обнуляем коды ниже по иерархии

                    var newTreeRow = resultDS.Tables[0].NewRow();
                    newTreeRow["treecode"] = GetTreeCode(treeCode);
                    newTreeRow["name"] = row[sourceTreeColumn].ToString();

                    //кросс колонки дописываем только последнего уровня!!!
                    if (crossColumns != null && i == treeColumns.Length - 1)
                    {
                        foreach (var cross in crossColumns)
                            newTreeRow[cross] = row[cross];
                    }

                    foreach (string value in valuesTypeDictionary.Values)
                        newTreeRow[value] = 0;

                    resultDS.Tables[0].Rows.Add(newTreeRow);

                    treeValues[i] = currentHeadValue;
                    // The row just added is kept as this level's open node, to receive the values
                    // below.
                    bottomRows[i] = resultDS.Tables[0].Rows[resultDS.Tables[0].Rows.Count - 1];
                }

                if (string.IsNullOrEmpty(valuesTypeColumn))
                {
                    foreach (var value in valuesTypeDictionary.Keys)
                    {
                        if (row[value] == DBNull.Value)
                            continue;

                        var cellValue = Convert.ToDouble(row[value]);
                        var realColumnName = valuesTypeDictionary[value];

                        for (int j = 0; j < treeColumns.Length; j++)
                            if (bottomRows[j] != null) bottomRows[j][realColumnName] = Convert.ToDouble(bottomRows[j][realColumnName]) + cellValue;
                    }
                }
                else
                {
                    // With a type column only valuesColumns[0] is summed, into the column of the
                    // row's type; a null type or value adds nothing.
                    if (row[valuesTypeColumn] == DBNull.Value)
                        continue;

                    var valueType = row[valuesTypeColumn].ToString();
                    // Every non-empty type was collected in the first pass; an empty one has no
                    // column, so its value is skipped.
                    if (!valuesTypeDictionary.TryGetValue(valueType, out var realColumnName))
                        continue;

                    if (row[valuesColumns[0]] == DBNull.Value)
                        continue;

                    var cellValue = Convert.ToDouble(row[valuesColumns[0]]);

                    for (int j = 0; j < treeColumns.Length; j++)
                        if (bottomRows[j] != null) bottomRows[j][realColumnName] = Convert.ToDouble(bottomRows[j][realColumnName]) + cellValue;
                }
            }

            return resultDS;
        }

        /// <summary>
        /// Генерация доп. запроса для кбп
        /// </summary>
        private static string GenerateKbpQuery(string kbp, List<SqlParameter> parameters)
        {
            string additionalQuery = null;

            // An empty value or "0" gives no prefix, and the null result interpolates as nothing
            // in front of the exec.
            if (string.IsNullOrEmpty(kbp) || kbp == "0")
                return null;

            // Only a value with exactly one '_' is used, with the code before it and the value
            // after: A_B gives code A and value B, while A_B_C or a value without '_' adds no
            // prefix and no parameters.
            string[] kbpParams = kbp.Split('_');
            
            if (kbpParams.Length == 2)
            {
                // The prefix derives a GUID from the session id, deletes earlier rows for it in
                // dbo.SYS_VALUES and inserts the code and value. It runs ahead of the exec in the
                // same batch, so the row exists under this session before the procedure starts.
                additionalQuery = "declare @SPID uniqueidentifier set @SPID=convert(uniqueidentifier,convert(binary(16),@@spid)) delete dbo.SYS_VALUES where rid=@SPID insert dbo.SYS_VALUES (rid, code, [varchar]) select @SPID, @kbpCode, @kbpValue ";
                // The parameters go into the caller's list, which must be the list later sent with
                // the query, or @kbpCode and @kbpValue are undeclared.
                parameters.Add(new SqlParameter("kbpCode", kbpParams[0]));
                parameters.Add(new SqlParameter("kbpValue", kbpParams[1]));
            }

            return additionalQuery;
        }

        /// <summary>
        /// Получение списка отчетов
        /// </summary>
        /// <returns>Данные со списком отчётов</returns>
        public static ReportGroupsList GetReportsList()
        {
            // The batch looks up two object ids and assembles the select text. It takes variants
            // of report queries whose object code does not start with DOCUMENT or DICTIONARY and
            // is not SQUERY_FORM_DOC. Maket variants are added only when MAKET_USER has an id and
            // dbo.maket exists, and rows are ordered by query and variant name.
            string query = "declare @obj1 int, @obj2 int, @sql varchar(8000) select @obj1 = dbo.obj_id('SQUERY_USER_VARIANT'), @obj2 = dbo.obj_id('MAKET_USER') select @sql = 'select 0 as checked, o.object, sq.link as sq_link, o.link, o.link as var_link, o.code as var_code, sq.name as sq_n, o.name as var_n, user_name(o.users) as user_n from dbo.object_var o join dbo.object_var sq on sq.link = o.link_self join dbo.s_objects so on so.link = sq.object where o.object = ' + convert(varchar(100), @obj1) + ' and (so.code not like ''DOCUMENT%'' and so.code not like ''DICTIONARY%'' and so.code != ''SQUERY_FORM_DOC'')' + case when @obj2 is null or object_id('dbo.maket') is null then '' else 'union all select 0 as checked, o.object, sq.link as sq_link, o.link, o.link as var_link, o.code as var_code, sq.name as sq_n, o.name as var_n, user_name(o.users) as user_n from dbo.maket o join dbo.maket sq on sq.link = o.link_self ' end + 'order by sq.name, o.name' exec(@sql)";

            var result = SqlService.ExecuteDataSet(query);

            // A null result from SqlService becomes an exception with the message Нет данных, as
            // in the other entry points.
            if (result == null)
                throw new Exception("Нет данных");
            
            var exceptions = new List<string> {
                "Генератор отчетов с произвольной группировкой",
                "Генератор отчетов (с использованием макета)",
                "Аналитический отчет по исполнению доходов с произвольной группировкой",
                "Аналитический отчет по исполнению бюджета с произвольной группировкой",
                "Аналитический отчет с иерарх. отборами столбцов и произвольной группировкой",
                "Бюджетная роспись (расходы)",
                "Динамика поступления доходов по оперативным данным"
            };

            return Utils.GetReportsListFromDataTable(result.Tables[0], exceptions);
        }
        
        /// <summary>
        /// Возвращает результат работы хранимой процедуры
        /// </summary>
        public static ReportData GetDataFromStoredProcedure(ReportQuery reportQuery)
        {
            // A non-empty cParams from the request is used as given, otherwise the string is built
            // from the period; this runs first because it can change endPeriod, which is read at
            // the end.
            string cParams = GenerateProcedureParameters(reportQuery.cParams, reportQuery);
            var sqlParameters = new List<SqlParameter>();
            string kbpQuery = GenerateKbpQuery(reportQuery.kbp, sqlParameters);
            
            // With no kbp the prefix is empty and the batch is just the exec; the code and the
            // parameter string travel as SQL parameters, not in the text.
            string mainQuery = $"{kbpQuery} exec SQ_GEN_FOR_DIAGR @cVarCode = @cVarCode, @cParams = @cParams";

            sqlParameters.Add(new SqlParameter("cVarCode", reportQuery.reportCode));
            sqlParameters.Add(new SqlParameter("cParams", cParams));

            DataTable result = SqlService.ExecuteDataTable(mainQuery,
                sqlParameters.ToArray(),
                reportQuery: reportQuery);

            if (result == null)
                throw new Exception("Нет данных");

            return Utils.GetReportDataFromDataTable(result, reportQuery.endPeriod);
        }

        public static ReportData GetDataFromSPConstructor(ReportQuery reportQuery)
        {
            // Passes null so the string is always built from the period, since in constructor mode
            // the request's cParams holds the JSON of IncomingParameters rather than procedure
            // parameters.
            var procedureParams = GenerateProcedureParameters(null, reportQuery);
            var sqlParameters = new List<SqlParameter>();
            var kbpQuery = GenerateKbpQuery(reportQuery.kbp, sqlParameters);
            
            var mainQuery = $"{kbpQuery} exec SQ_GEN_FOR_DIAGR @cVarCode = @cVarCode, @cParams = @cParams";

            sqlParameters.Add(new SqlParameter("cVarCode", reportQuery.reportCode));
            sqlParameters.Add(new SqlParameter("cParams", procedureParams));

            var baseResult = SqlService.ExecuteDataSet(mainQuery,
                sqlParameters.ToArray(),
                reportQuery: reportQuery);

            // A missing result and missing layout settings end in the same no-data exception;
            // ModifyData reads only the first table.
            if (baseResult == null || reportQuery.incomingParameters == null)
                throw new Exception("Нет данных");

            baseResult = ModifyData(baseResult, reportQuery.incomingParameters);

            return Utils.GetReportDataFromDataTable(baseResult.Tables[0], reportQuery.endPeriod);
        }

        public static ReportData GetDataFromConstructor(ReportQuery reportQuery)
        {
            var cParams = GenerateProcedureParameters(null, reportQuery);

            // The report code is first resolved to its object_var link, and that link is what
            // M_EXEC_SQUERY_VAR receives.
            var nVarLinkFromVarCode = SqlService.ExecuteScalar(@"select link from object_var where code = @code",
                new[] { new SqlParameter("code", reportQuery.reportCode) });

            var sqlParameters = new List<SqlParameter>();
            var kbpQuery = GenerateKbpQuery(reportQuery.kbp, sqlParameters);

            var mainQuery = $"{kbpQuery} exec M_EXEC_SQUERY_VAR @nVarLink = @nVarLink, @cParams = @cParams";

            sqlParameters.Add(new SqlParameter("nVarLink", nVarLinkFromVarCode));
            sqlParameters.Add(new SqlParameter("cParams", cParams));

            var baseResult = SqlService.ExecuteDataSet(mainQuery,
                sqlParameters.ToArray(),
                reportQuery: reportQuery);

            if (baseResult == null || reportQuery.incomingParameters == null)
                throw new Exception("Нет данных");

            baseResult = ModifyData(baseResult, reportQuery.incomingParameters);

            return Utils.GetReportDataFromDataTable(baseResult.Tables[0], reportQuery.endPeriod);
        }

        /// <summary>
        /// Возвращает результат работы макета, сгенерированного процедурой
        /// </summary>
        public static ReportData GetMaketDataFromStoredProcedure(ReportQuery reportQuery)
        {
            // Parameters are handled as in GetDataFromStoredProcedure, but the code goes to
            // maket_exec as @maket_code and no kbp prefix is added.
            var cParams = GenerateProcedureParameters(reportQuery.cParams, reportQuery);

            var mainQuery = @"exec maket_exec @maket_code=@cVarCode, @cParams = @cParams";

            DataTable result = SqlService.ExecuteDataTable(mainQuery,
                new[] { new SqlParameter("cVarCode", reportQuery.reportCode),
                new SqlParameter("cParams", cParams) },
                reportQuery: reportQuery);

            if (result == null)
                throw new Exception("Нет данных");

            return Utils.GetReportDataFromDataTable(result, reportQuery.endPeriod);
        }

        /// <summary>
        /// Возвращает результат работы отчета с указанным кодом
        /// </summary>
        /// <param name="reportQuery">Данные о текущем запросе</param>
        /// <param name="modifyDelegate">Делегат, изменяющий таблицу для генерации отчета</param>
        /// <returns>Данные о сгенерированном отчете</returns>
        public static ReportData GetData(ReportQuery reportQuery, ModifyDataTable modifyDelegate = null)
        {
            string cParams = GenerateProcedureParameters(null, reportQuery);

            //Необходимо получить линк отчета из кода отчета
            var nVarLinkFromVarCode = SqlService.ExecuteScalar(@"select link from object_var where code = @code",
                new[] { new SqlParameter("code", reportQuery.reportCode) });

            var sqlParameters = new List<SqlParameter>();
            string kbpQuery = GenerateKbpQuery(reportQuery.kbp, sqlParameters);

            string mainQuery = $"{kbpQuery} exec M_EXEC_SQUERY_VAR @nVarLink = @nVarLink, @cParams = @cParams";

            sqlParameters.Add(new SqlParameter("nVarLink", nVarLinkFromVarCode));
            sqlParameters.Add(new SqlParameter("cParams", cParams));

            var result = SqlService.ExecuteDataSet(mainQuery,
                sqlParameters.ToArray(),
                reportQuery: reportQuery);

            // Unlike the other entry points, a DataSet with no tables is also treated as no data
            // here.
            if (result == null || result.Tables.Count == 0)
                throw new Exception("Нет данных");

            DataTable resultTable = result.Tables[0];

            // The delegate may change and return the same table or return a new one; whatever it
            // returns is converted.
            if (modifyDelegate != null)
                resultTable = modifyDelegate(resultTable);

            return Utils.GetReportDataFromDataTable(resultTable, reportQuery.endPeriod);
        }

        /// <summary>
        /// Receives the first result table and returns the table to report on.
        /// </summary>
        public delegate DataTable ModifyDataTable(DataTable dt);
    }
}
