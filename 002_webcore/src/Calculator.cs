/*
 * Evaluates calculated fields of an edited document. AutoCalc stores the document, the aliases and
 * every control schema in the instance fields, then runs Calc for each schema marked calcfield
 * that has a numeric or string formula. Calc walks every row of the field's table and replaces
 * each recognised function call in the lowercased formula with a value read from the document's
 * tables. It then writes the result into the field, through DataTable.Compute or, for getbktext,
 * as the text itself. Before reading a referenced column, Calc recurses into that column's own
 * schema so that calculated inputs are refreshed first, and CalcBKText builds the text value from
 * the row's classification columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Allabex.Meta.DomainObjects;

namespace web_core
{
    public class Calculator
    {
        /// <summary>
        /// Document being recalculated; AutoCalc sets it and every Calc call reads it, including
        /// recursive ones.
        /// </summary>
        DocumentEditOutcome deo;
        ObjectAliases objectAliases;
        /// <summary>
        /// Control schemas of the document, searched by FindControl; AutoCalc appends to this list
        /// on each call.
        /// </summary>
        List<ControlSchema2> schemas = new List<ControlSchema2>();

        public Calculator()
        {
        }

        /// <summary>
        /// Returns the same document object with its calculated cells overwritten in place, or the
        /// input unchanged when nothing applies.
        /// </summary>
        public DocumentEditOutcome AutoCalc(DocumentEditOutcome _deo, DocumentEditSchemaOutcome controls, ObjectAliases _objectAliases, OutcomeIdentifiers.DocumentEditIdentifier _identifier)
        {
            if (_deo == null) return _deo;
            if (controls == null) return _deo;
            // Link must parse as an integer or int.Parse throws; a negative link stops here unless
            // the filter mode is "copy" as compared by IsStringsEqual.
            int link = int.Parse(_deo.Link);
            if (link < 0 && !(_identifier.FilterData?.CMode).IsStringsEqual("copy")) return _deo;
            deo = _deo;
            objectAliases = _objectAliases;
            foreach (ControlSchema2 dcs in controls.ControlSchemas.Values) schemas.Add(dcs);
            // Only fields that carry calcfield and at least one of the two formula attributes are
            // calculated, in the order of the schema dictionary.
            var cals = controls.ControlSchemas.Where(pair => pair.Value.Attributes.ContainsKey("calcfield") && (pair.Value.Attributes.ContainsKey("autonumcalculation") || pair.Value.Attributes.ContainsKey("autostrcalculation")));
            foreach (var calcField in cals)
                Calc(calcField.Value);
            return deo;
        }

        /// <summary>
        /// Returns the first schema whose table order and column name match, or null for a plain
        /// data column, which makes the recursive Calc return at once.
        /// </summary>
        ControlSchema2 FindControl(string alias, string field)
        {
            foreach (ControlSchema2 x in schemas)
                if (alias.IsStringsEqual(x.TableOrder) && field.IsStringsEqual(x.ColumnName)) return x;
            return null;
        }

        /// <summary>
        /// A missing row reads as an empty string.
        /// </summary>
        string GetValue(DataRow row, string field)
        {
            return row == null ? "" : row.CellValue(field);
        }

        void Calc(ControlSchema2 cs)
        {
            if (deo == null) return;
            if (cs == null) return;
            // The numeric formula wins when it is present and non-empty; otherwise the string
            // formula is used, and when neither applies the field is skipped.
            string calcString =
                cs.Attributes.ContainsKey("autonumcalculation") && !cs.Attributes["autonumcalculation"].IsStringEmpty() ? cs.Attributes["autonumcalculation"]
                : cs.Attributes.ContainsKey("autostrcalculation") ? cs.Attributes["autostrcalculation"]
                : null;
            if (calcString.IsStringEmpty()) return;
            // True when the string formula is used (the numeric one is missing or empty): referenced
            // values are then quoted as text and never defaulted to "0".
            bool isStringFormula = !cs.Attributes.ContainsKey("autonumcalculation") || cs.Attributes["autonumcalculation"].IsStringEmpty();
            // Recognised references, matched case-insensitively on the lowercased formula, such as
            // column(2.price), gridrow('qty'), gridallrow(3.sum) and the three-argument
            // gridgrouprow and gridallrowexcept.
            Regex rgx = new Regex(@"getbktext\(\d*\)|column\('?\d*\.?\w+'?\)|gridrow\('?\d*\.?\w+'?(\,'?\w+' ?)?\)|gridrowh\('?\d*\.?\w+'?\)|gridallrow\('?\d*\.?\w+'?\)|gridgrouprow\('?\d*\.?\w+'?\,'?\d*\.?\w+'?\,'?\d*\.?\w+'?\)|gridallrowexcept\('?\d*\.?\w+'?\,'?\d*\.?\w+'?\,'?\d*\.?\w+'?\)", RegexOptions.IgnoreCase);
            // Scratch table used only for its Compute evaluator; its column is never read.
            DataTable dt = new DataTable();
            dt.Columns.Add("FakeColumn");
            // TableOrder is 1-based, so order "2" selects Tables[1].
            int myTableIndex = Convert.ToInt32(cs.TableOrder) - 1;
            DataTable myTable = deo.Data.Tables[myTableIndex];
            if (!myTable.Columns.Contains(cs.ColumnName)) return;
            for (int i = 0; i < myTable.Rows.Count; i++)
            {
                DataRow currentRow = myTable.Rows[i];

                bool isBKText = false;
                // The formula is lowercased afresh for each row, so every row starts from the
                // unsubstituted text.
                string expression = calcString.ToLower();
                // Matches come from the string first passed to Match, so later substitutions in
                // expression do not shift or hide the remaining matches.
                for (Match m = rgx.Match(expression); m.Success; m = m.NextMatch())
                {
                    string arg = m.Captures.ToList()[0].Value;
                    // Quotes and the closing parenthesis are stripped, then the text is split at
                    // the opening one: column('2.sum') becomes ["column", "2.sum"], giving table
                    // order "2" and column "sum".
                    var fargs = arg.Replace(")", "").Replace("'", "").Split('(');
                    // When there is no "n." prefix, the current table is used, given by its 1-based
                    // order like a prefix.
                    var tableOrder = fargs[1].IndexOf('.') > -1 ? fargs[1].Split('.')[0] : (myTableIndex + 1).ToString();
                    var column = fargs[1].IndexOf('.') > -1 ? fargs[1].Split('.')[1] : fargs[1];
                    string val = "";

                    switch (fargs[0])
                    {
                        case "column":
                        case "gridrow":
                        case "gridrowh":
                            // Пройти рекурсивно. Если расчетное поле, значит надо пересчитать предыдущее перед его использованием
                            var ctrl = FindControl(tableOrder, column);
                            Calc(ctrl);

                            // Определяем, что это вычисляемая колонка в текущей таблице. Если да, то берем значения из той же строки;
                            if (tableOrder.IsStringsEqual(myTableIndex + 1))
                            {
                                val = GetValue(currentRow, column);
                            }
                            else
                            {
                                DataTable tableL = deo.Data.Tables[Convert.ToInt32(tableOrder) - 1];
                                // For another table, the row with the same index is used; once i
                                // is past that table's last row, row 0 is used instead, and an
                                // empty table gives no row. For example, with 3 rows, i=3 reads row 0.
                                var rowL = tableL.Rows.Count == 0 ? null : tableL.Rows[tableL.Rows.Count <= i ? 0 : i];
                                val = GetValue(rowL, column);
                            }

                            // In a numeric formula an empty value becomes 0; in a string formula
                            // the value is wrapped in single quotes, so abc becomes 'abc' and
                            // Compute reads it as a string literal.
                            val = val.IsStringEmpty() && !isStringFormula ? "0" : val;
                            val = isStringFormula ? $"'{val}'" : val;
                            break;
                        // Sums the column over every row of the referenced table, with empty cells
                        // counted as 0.
                        case "gridallrow":
                            var ctrlL = FindControl(tableOrder, column);
                            Calc(ctrlL);

                            decimal sum = 0;
                            DataTable table = deo.Data.Tables[Convert.ToInt32(tableOrder) - 1];
                            for (int y = 0; y < table.Rows.Count; y++)
                            {
                                val = GetValue(table.Rows[y], column);
                                val = val.IsStringEmpty() ? "0" : val;
                                // Dots become commas before Convert.ToDecimal, which parses with
                                // the current culture, so "1.5" is read as "1,5".
                                sum += Convert.ToDecimal(val.Replace('.', ','));
                            }
                            val = sum.ToString();
                            break;
                        case "gridallrowexcept":
                            // The arguments are "sumcol,groupcol,value":
                            // gridallrowexcept(2.amount,3.kind,1) sums amount over the rows of
                            // table 3 where kind=1. The table part of the first argument is not
                            // used.
                            var fargs2 = fargs[1].Split(',');
                            var gargs1 = fargs2[0].Replace(" ", "");
                            var gargs2 = fargs2[1].Replace(" ", "");
                            var gargs3 = fargs2[2].Replace(" ", "");

                            // Both column arguments must be non-empty and carry an "n." prefix;
                            // otherwise the result is 0.
                            if (gargs2.IsStringEmpty() || gargs1.IsStringEmpty() || gargs1.IndexOf('.') == -1 || gargs2.IndexOf('.') == -1)
                            {
                                val = "0";
                            }
                            else
                            {
                                var gcola = gargs2.Split('.');
                                var col = gargs1.Split('.');
                                column = col[1];
                                string condition = $"{gcola[1]}={gargs3}";
                                // Finds the alias whose order equals the grouped table's order, to
                                // learn that table's relation to a parent table.
                                var al = objectAliases.Aliases.Find(oa => oa.Order.IsStringsEqual(gcola[0]));
                                if (al?.Relation != null)
                                {
                                    // When the grouped table is a child of the current table, the
                                    // filter also limits rows to those linked to the current row's
                                    // parent key. Both are compared as text, so an empty or textual
                                    // key is a valid filter too.
                                    if ((myTableIndex + 1).IsStringsEqual(al.Relation.ParentTableOrder))
                                        condition += $" AND Convert({al.Relation.ChildColumnName}, 'System.String')='{GetValue(currentRow, al.Relation.ParentColumnName).Replace("'", "''")}'";
                                }
                                // The condition uses DataTable.Select filter syntax; when no rows
                                // match, the sum stays 0.
                                DataRow[] rows = deo.Data.Tables[Convert.ToInt32(gcola[0]) - 1].Select(condition);
                                decimal sma = 0;
                                for (int v = 0; v < rows.Length; v++)
                                {
                                    val = GetValue(rows[v], column);
                                    val = val.IsStringEmpty() ? "0" : val;
                                    sma += Convert.ToDecimal(val.Replace('.', ','));

                                }
                                val = sma.ToString();
                            }
                            break;
                        case "getbktext":
                            // Marks the row so that the substituted text is stored as it is,
                            // without Compute.
                            isBKText = true;
                            val = CalcBKText(cs, column, currentRow);
                            break;
                        default:
                            break;
                    }

                    // Every occurrence of the reference is replaced, so a reference written twice
                    // is substituted on its first match and its later match replaces nothing.
                    expression = expression.Replace(arg, val);
                }
                if (isBKText)
                {
                    // заполняем целевое поле
                    currentRow[cs.ColumnName] = expression;
                    continue;
                }
                // For a numeric formula, commas go back to dots and quotes are removed so that
                // Compute reads invariant decimals: "1,5*2" becomes "1.5*2".
                expression = isStringFormula ? expression : expression.Replace(',', '.').Replace("'", "");
                // An expression that fails to compute leaves the cell with its previous value, and
                // the loop moves on to the next row.
                try
                {
                    DataRow row = myTable.Rows[i];
                    row[cs.ColumnName] = dt.Compute(expression, string.Empty);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Builds classification text for one row. The mode comes from getbktext(n), and column
        /// names take the last digit of the target column as a suffix, so target bk2 reads cinc2,
        /// csrc2 and so on.
        /// </summary>
        string CalcBKText(ControlSchema2 cs, string mode, DataRow row)
        {
            char numerator = cs.ColumnName[cs.ColumnName.Length - 1];
            string num = char.IsDigit(numerator) ? numerator.ToString() : "";
            int modeInt = Convert.ToInt32(mode);
            int modeReal = modeInt;
            // Mode 1 picks the mode of the first non-empty column among cinc, csrc, ctfs and ctfd,
            // and falls back to 4.
            if (modeInt == 1)
            {
                if (!GetValue(row, "cinc" + num).IsStringEmpty())
                {
                    modeReal = 2;
                }
                else if (!GetValue(row, "csrc" + num).IsStringEmpty())
                {
                    modeReal = 3;
                }
                else if (!GetValue(row, "ctfs" + num).IsStringEmpty())
                {
                    modeReal = 6;
                }
                else if (!GetValue(row, "ctfd" + num).IsStringEmpty())
                {
                    modeReal = 7;
                }
                else
                {
                    modeReal = 4;
                }
            }

            string add_bk = GetValue(row, "cadd_bk" + num);
            add_bk = add_bk.Trim();
            string track = GetValue(row, "clcl" + num);
            track = track.Trim();
            List<string> addbkl = new List<string>();
            if (!add_bk.IsStringEmpty()) addbkl.Add(add_bk);
            if (!track.IsStringEmpty()) addbkl.Add(track);

            // Suffix for modes 2, 3 and 4: cadd_bk "01" with clcl "X" gives "(01.X)", only one of
            // them gives "(01)", and neither gives "".
            string addBKstr = addbkl.Count > 0
                    ? $"({string.Join(".", addbkl)})"
                    : "";

            if (modeReal == 2)
            {
                string inc = GetValue(row, "cinc" + num);
                inc = inc.Trim();
                return $"{inc}{addBKstr}";
            }

            if (modeReal == 3)
            {
                string src = GetValue(row, "csrc" + num);
                src = src.Trim();
                return $"{src}{addBKstr}";
            }

            // Modes 6 and 7 return the trimmed value without the suffix.
            if (modeReal == 6)
            {
                string src = GetValue(row, "ctfs" + num);
                src = src.Trim();
                return $"{src}";
            }

            if (modeReal == 7)
            {
                string src = GetValue(row, "ctfd" + num);
                src = src.Trim();
                return $"{src}";
            }

            // dep, div, tgt and exp are always joined, even when empty, and item only when it is
            // set: dep 1, div 2, empty tgt, exp 4, no item and suffix (01) give "1.2..4(01)".
            if (modeReal == 4)
            {
                addbkl.Clear();
                string cdep_ = GetValue(row, "cdep" + num);
                addbkl.Add(cdep_.Trim());
                string cdiv_ = GetValue(row, "cdiv" + num);
                addbkl.Add(cdiv_.Trim());
                string ctgt_ = GetValue(row, "ctgt" + num);
                addbkl.Add(ctgt_.Trim());
                string cexp_ = GetValue(row, "cexp" + num);
                addbkl.Add(cexp_.Trim());
                string citem_ = GetValue(row, "citem" + num);
                if (!citem_.IsStringEmpty()) addbkl.Add(citem_.Trim());
                return $"{string.Join(".", addbkl) + addBKstr}";
            }

            // Mode 5 reads the unsuffixed columns and applies only when bk_type is absent or
            // equals 1.
            if (modeReal == 5 && (!row.Table.Columns.Contains("bk_type") || GetValue(row, "bk_type").IsStringsEqual(1)))
            {
                return string.Join(".", GetValue(row, "cdep"), GetValue(row, "cdiv"), GetValue(row, "ctgt"), GetValue(row, "cexp"), GetValue(row, "citem"));
            }

            // Any other mode yields a labelled description built from the unsuffixed columns, with
            // each part added only when its value is non-empty.
            return
                (GetValue(row, "cdep").IsStringEmpty() ? "" : " Вед: " + GetValue(row, "cdep"))
                + (GetValue(row, "cdiv").IsStringEmpty() ? "" : " Подр: " + GetValue(row, "cdiv"))
                + (GetValue(row, "ctgt").IsStringEmpty() ? "" : " ЦСт: " + GetValue(row, "ctgt"))
                + (GetValue(row, "cexp").IsStringEmpty() ? "" : " Расх: " + GetValue(row, "cexp"))
                + (GetValue(row, "csrc").IsStringEmpty() ? "" : " Код ист: " + GetValue(row, "csrc"))
                + (GetValue(row, "cinc").IsStringEmpty() ? "" : " Код дох: " + GetValue(row, "cinc"))
                + (GetValue(row, "cadd_bk").IsStringEmpty() ? "" : " ДопКласс: " + GetValue(row, "cadd_bk"))
                + (GetValue(row, "clcl").IsStringEmpty() ? "" : "." + GetValue(row, "clcl"))
                + (GetValue(row, "item_n").IsStringEmpty() ? (!GetValue(row, "exp_n").IsStringEmpty() ? " (" + GetValue(row, "exp_n") + ")" : "") : " (" + GetValue(row, "item_n") + ")")
                + (GetValue(row, "inc_n").IsStringEmpty() ? "" : " (" + GetValue(row, "inc_n") + ")")
                + (GetValue(row, "src_n").IsStringEmpty() ? "" : " (" + GetValue(row, "src_n") + ")")
            ;
        }

    }
}
