using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.EditDoc;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Редактор заданий сервера. На SQL Server это задания SQL Server Agent; здесь их каталог — таблицы
    /// dbo.server_job и dbo.server_job_step (db/30-settings.sql), которые ничто не исполняет.
    /// </summary>
    public class ServerJobEditAdapter : IAdapter
    {
        private const string JOBS_SQL =
            "SELECT job_id::varchar AS link, name, description, enabled, schedule, owner_login, modified FROM dbo.server_job ORDER BY name";

        /// <summary>
        /// Без ссылки — каталог заданий (таблица Table); со ссылкой (job_id) — задание (Table) и его шаги (Table1).
        /// </summary>
        public async Task<DocumentEditOutcome> LoadOutcomeAsync(CommandArguments args, DocumentEditIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(identifier?.Link))
            {
                return new DocumentEditOutcome { Data = await AdapterSql.DataSetAsync(args, JOBS_SQL, cancellationToken) };
            }

            var jobId = ParseJobId(identifier.Link);
            var job = await AdapterSql.TableAsync(args,
                "SELECT job_id::varchar AS link, name, description, enabled, schedule, owner_login, modified FROM dbo.server_job WHERE job_id = $1",
                cancellationToken, jobId);
            if (job.Rows.Count == 0)
            {
                throw new Core.Exceptions.SoftException($"Задание {identifier.Link} не найдено.");
            }

            var steps = await AdapterSql.TableAsync(args,
                "SELECT step_id, step_name, command FROM dbo.server_job_step WHERE job_id = $1 ORDER BY step_id", cancellationToken, jobId);
            steps.TableName = "Table1";
            var data = new DataSet { Tables = { job, steps } };

            return new DocumentEditOutcome { Data = data, Link = identifier.Link };
        }

        /// <summary>
        /// Можно ли выполнять команду на сервере: одна команда, начинающаяся с разрешённого префикса
        /// (dbo.server_job_command). <see cref="SaveResult.Fail"/> — нельзя.
        /// </summary>
        public async Task<SaveResult> CheckCommandAsync(CommandArguments args, string command, CancellationToken cancellationToken = default)
        {
            var text = command?.Trim().TrimEnd(';').Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                return new SaveResult(true, "Отсутствует команда");
            }

            if (text.Contains(';'))
            {
                return new SaveResult(true, "Шаг задания выполняет одну команду.");
            }

            var allowed = await AdapterSql.ScalarAsync(args,
                "SELECT prefix FROM dbo.server_job_command WHERE upper($1) LIKE upper(prefix) || '%' LIMIT 1", cancellationToken, text + " ");
            return allowed == null
                ? new SaveResult(true, $"Команда не разрешена для заданий сервера: {text}")
                : new SaveResult(false, "Команда может выполняться на сервере.");
        }

        /// <summary>
        /// Сохраняет задание: поля name, description, enabled, schedule и шаги (step_name, command), которые
        /// заменяют прежние. Без ссылки — новое задание. Шаг с неразрешённой командой не сохраняется, и тогда
        /// не сохраняется ничего.
        /// </summary>
        /// <returns><see cref="SaveResult"/>; при успехе Message — ссылка (job_id) задания.</returns>
        public async Task<SaveResult> SaveAsync(CommandArguments args, DocumentSaveIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var fields = new Dictionary<string, string>(identifier.Fields ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            if (!fields.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
            {
                return new SaveResult(true, "Не указано наименование задания.");
            }

            var steps = (identifier.Rows ?? new List<Dictionary<string, string>>())
                .Select(row => new Dictionary<string, string>(row, StringComparer.OrdinalIgnoreCase))
                .ToList();
            foreach (var step in steps)
            {
                step.TryGetValue("command", out var command);
                var check = await CheckCommandAsync(args, command, cancellationToken);
                if (check.Fail)
                {
                    return check;
                }
            }

            var jobId = string.IsNullOrWhiteSpace(identifier.Link) ? Guid.NewGuid() : ParseJobId(identifier.Link);
            fields.TryGetValue("description", out var description);
            fields.TryGetValue("schedule", out var schedule);
            var enabled = !fields.TryGetValue("enabled", out var enabledText) || enabledText == "1" || string.Equals(enabledText, "true", StringComparison.OrdinalIgnoreCase);

            await AdapterSql.InTransactionAsync(args, async session =>
            {
                await session.ExecuteAsync(
                    "INSERT INTO dbo.server_job (job_id, name, description, enabled, schedule) VALUES ($1, $2, $3, $4, $5) " +
                    "ON CONFLICT (job_id) DO UPDATE SET name = EXCLUDED.name, description = EXCLUDED.description, enabled = EXCLUDED.enabled, " +
                    "schedule = EXCLUDED.schedule, modified = now()", jobId, name.Trim(), description, enabled, schedule);
                await session.ExecuteAsync("DELETE FROM dbo.server_job_step WHERE job_id = $1", jobId);
                for (var i = 0; i < steps.Count; i++)
                {
                    steps[i].TryGetValue("step_name", out var stepName);
                    await session.ExecuteAsync("INSERT INTO dbo.server_job_step (job_id, step_id, step_name, command) VALUES ($1, $2, $3, $4)",
                        jobId, i + 1, string.IsNullOrWhiteSpace(stepName) ? $"Шаг {i + 1}" : stepName, steps[i]["command"].Trim());
                }

                return true;
            }, cancellationToken);

            return new SaveResult(false, jobId.ToString());
        }

        private static Guid ParseJobId(string link)
        {
            if (!Guid.TryParse(link, out var jobId))
            {
                throw new Core.Exceptions.SoftException($"Некорректная ссылка на задание: '{link}'.");
            }

            return jobId;
        }
    }
}
