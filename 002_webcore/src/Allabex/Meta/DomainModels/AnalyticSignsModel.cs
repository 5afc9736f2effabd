/*
 * Sets analytic signs on documents with blocking calls through DataProvider. It validates the
 * arguments, then checks every sign code against dbo.analytic_sign before any write. It then runs
 * one or two statements per document through Execute and sums the affected rows into a
 * QueryResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects;
using Allabex.Core.Exceptions;

namespace Allabex.Meta.DomainModels
{
    /// <summary>
    /// Установка аналитических признаков на документы.
    /// </summary>
    public class AnalyticSignsModel : BaseModel
    {
        /// <summary>
        /// Режим 0 — документы получают ровно эти признаки; 1 — признаки добавляются (примечание
        /// заменяется); 2 — признаки снимаются. Ход сообщается через <paramref name="handler"/> по документу.
        /// </summary>
        /// <returns>Результат: число изменённых записей признаков.</returns>
        /// <exception cref="SoftException">Не указан объект или документы, неизвестный режим или признак.</exception>
        public object SetAnalytic(PushBackgroundHandler handler, string objCode, List<string> links, int mode, string[] signs, string note)
        {
            if (string.IsNullOrWhiteSpace(objCode) || links == null || links.Count == 0)
            {
                throw new SoftException("Не указан объект или документы.");
            }

            if (mode < 0 || mode > 2)
            {
                throw new SoftException($"Неизвестный режим установки признаков {mode}.");
            }

            // Codes are normalized: blank entries are dropped, the rest trimmed and deduplicated,
            // so [" a", "a", ""] becomes ["a"]. The result may be empty.
            var codes = (signs ?? Array.Empty<string>()).Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code.Trim()).Distinct().ToArray();
            var known = DataProvider.GetDataTableAsync(CreateArguments(new object[] { codes }), CommandType.Text,
                "SELECT code FROM dbo.analytic_sign WHERE code = ANY ($1::text[])").GetAwaiter().GetResult()
                .Rows.Cast<DataRow>().Select(row => (string)row["code"]).ToList();
            // Reports only the first unknown code. Because this runs before the loop, no document
            // is changed when any code is unknown.
            var unknown = codes.Except(known).FirstOrDefault();
            if (unknown != null)
            {
                throw new SoftException($"Неизвестный аналитический признак {unknown}.");
            }

            var changed = 0;
            for (var i = 0; i < links.Count; i++)
            {
                // Cancellation is checked before each document, so it stops between documents, not
                // inside one.
                handler?.CancellationToken.ThrowIfCancellationRequested();
                var link = links[i];
                if (mode == 0)
                {
                    // Mode 0 first removes signs outside the list, then falls through to the
                    // insert below. With no codes, ANY over an empty array is false, so every sign
                    // of the document is deleted.
                    changed += Execute("DELETE FROM dbo.analytic_sign_doc WHERE obj_code = $1 AND link = $2 AND NOT (sign_code = ANY ($3::text[]))", objCode, link, codes);
                }

                // Modes 0 and 1 upsert: an existing sign gets the new note and a refreshed set_by
                // and set_time, and that update also counts as a changed row.
                changed += mode == 2
                    ? Execute("DELETE FROM dbo.analytic_sign_doc WHERE obj_code = $1 AND link = $2 AND sign_code = ANY ($3::text[])", objCode, link, codes)
                    : Execute("INSERT INTO dbo.analytic_sign_doc (obj_code, link, sign_code, note) SELECT $1, $2, s, $4 FROM unnest($3::text[]) AS s " +
                              "ON CONFLICT (obj_code, link, sign_code) DO UPDATE SET note = EXCLUDED.note, set_by = session_user, set_time = now()",
                        objCode, link, codes, note);
                // Integer percentage: with 3 documents this reports 33, 66, 100.
                handler?.ReportProgress((i + 1) * 100 / links.Count, $"Признаки документа {link}");
            }

            // The total sums deletions and upserts, so replacing one sign with another in mode 0
            // counts 2.
            return new QueryResult(changed, $"Изменено записей признаков: {changed}.");
        }

        /// <summary>
        /// Runs one statement with positional parameters built by CreateArguments and returns the
        /// affected row count.
        /// </summary>
        private int Execute(string sql, params object[] values)
        {
            return DataProvider.ExecuteNonQueryAsync(CreateArguments(values), CommandType.Text, sql).GetAwaiter().GetResult();
        }
    }
}
