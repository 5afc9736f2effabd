/*
 * Receives report requests from the site and routes them to RDService. ApplyConnectionSettings
 * writes the server, database and credentials to static fields of Base, which every instance and
 * the connection string builder share, so it has to run before any request reaches the database.
 * GetReportData either returns the report list or builds a ReportQuery, whose setters parse the
 * period dates. It then chooses a loading path by print mode, using StoredProcedure when none is
 * given.
 */
using System;
using Allabex.Core.Logging;

using Newtonsoft.Json;

namespace Allabex.MSS.Web.ReportService
{
    /// <summary>
    /// Класс, обрабатывающий запросы с сайта
    /// </summary>
    public class ReportService
    {
        public void ApplyConnectionSettings(string server, string database, string user, string password)
        {
            Base.Server = server;
            Base.DataBase = database;
            Base.User = user;
            Base.Password = password;
        }

        public object GetReportData(int? getReportsList, string reportCode, string reportType, string kbp, ReportGenerateMode? printData, string cParams, string beginPeriod, string endPeriod, string incomingParameters)
        {
            Loggers.Main.Info($"#GetReportData# getReportsList:{getReportsList},reportCode:{reportCode},reportType:{reportType},kbp:{kbp},printData:{printData},cparams:{cParams},endPeriod:{endPeriod},incomingParameters:{incomingParameters}");

            //Получаем список отчетов
            if (getReportsList == 1)
            {
                Loggers.Main.Info("Получаем список отчётов");
                
                return RDService.GetReportsList();
            }

            //Инициализация входящих параметров
            var reportQuery = new ReportQuery
            {
                reportCode = reportCode,
                reportType = reportType,
                kbp = kbp,
                printData = printData ?? ReportGenerateMode.StoredProcedure,
                beginPeriod = beginPeriod,
                endPeriod = endPeriod,
                cParams = cParams,
            };

            //Данные о сгеренерированном отчете для возврата
            var result = new ReportData();

            // In constructor mode cParams carries the JSON of IncomingParameters; codes starting
            // with MAKET_ in any letter case run through SQ_GEN_FOR_DIAGR, others through
            // M_EXEC_SQUERY_VAR, and both are then reshaped by ModifyData.
            if (reportQuery.printData == ReportGenerateMode.Constructor)
            {
                if (reportQuery.reportCode.ToUpper().StartsWith("MAKET_"))
                {
                    reportQuery.incomingParameters = JsonConvert.DeserializeObject<IncomingParameters>(reportQuery.cParams);
                    result = RDService.GetDataFromSPConstructor(reportQuery);
                }
                else
                {
                    reportQuery.incomingParameters = JsonConvert.DeserializeObject<IncomingParameters>(reportQuery.cParams);
                    result = RDService.GetDataFromConstructor(reportQuery);
                }
            }
            else if (reportQuery.printData == ReportGenerateMode.Modify)
            {
                // Modify, Execute and NoModify all go through GetData without a delegate, so they
                // return the same result.
                result = RDService.GetData(reportQuery);
            }
            else if (reportQuery.printData == ReportGenerateMode.Execute)
            {
                result = RDService.GetData(reportQuery);
            }
            else if (reportQuery.printData == ReportGenerateMode.NoModify)
            {
                result = RDService.GetData(reportQuery);
            }
            else if (reportQuery.printData == ReportGenerateMode.StoredProcedure)
            {
                result = RDService.GetDataFromStoredProcedure(reportQuery);
            }
            else if(reportQuery.printData == ReportGenerateMode.MaketStoredProcedure)
            {
                // MaketStoredProcedure takes the same path as StoredProcedure.
                result = RDService.GetDataFromStoredProcedure(reportQuery);
            }

            // A mode matching none of the branches returns the empty ReportData created above.
            return result;
        }
    }
}
