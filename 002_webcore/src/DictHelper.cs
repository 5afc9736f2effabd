/*
 * Rewrites how a dictionary lookup will be run by changing the identifier in place.
 * AdjustCustomServProc maps a short alias in FilterData.SPName to a concrete stored procedure and
 * its input parameters. In some branches it moves LinkVar or ObjectParameters into those inputs
 * and clears the original. AdjustListParametersByBUserefNastr turns a bit-flag integer into extra
 * entries in ObjectParameters. Branches that move ObjectParameters into the SP inputs take
 * whatever entries it holds at that moment.
 */
using Allabex.Core.Collections;
using Allabex.Core.Globals;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeFilters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.Enums;
using Allabex.Meta.Service;
using Allabex.Webservice.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace web_core
{
    public static class DictHelper
    {
        /// <summary>
        /// Does nothing when FilterData is null or its SPName is empty. Otherwise SPName is matched
        /// in lower case, so "AdminOtbor" and "adminotbor" take the same branch. Each branch that
        /// sets SPInputParams replaces it rather than merging into it.
        /// </summary>
        public static void AdjustCustomServProc(Allabex.Meta.DomainObjects.OutcomeIdentifiers.DictionaryIdentifier di, UserSession userSession)
        {
            if (string.IsNullOrEmpty(di.FilterData?.SPName))
                return;

            switch (di.FilterData.SPName.ToLower())
            {
                case "adminotbor":
                    di.FilterData.SPName = "dbo.admin_otbor_show";
                    // A null ObjectCode becomes an empty string.
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cObjCode", di.ObjectCode ?? "");
                    break;
                case "armotbor":
                    di.FilterData.SPName = "dbo.dict_arm_list";
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cMode", "otbor");
                    break;
                case "gsufv":
                    di.FilterData.SPName = "dbo.navigator_manage";
                    di.FilterData.SPInputParams = new SerializableStringDictionary();
                    di.FilterData.SPInputParams.Add("@cMode", "get_squery_user_filter_variant");
                    // LinkVar is moved into @nLinkNode and then cleared, so the identifier carries
                    // it only as an SP input.
                    di.FilterData.SPInputParams.Add("@nLinkNode", di.LinkVar);
                    di.LinkVar = null;
                    break;
                case "gsuv":
                    di.FilterData.SPName = "dbo.navigator_manage";
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cMode", "get_squery_user_variant");
                    break;
                case "squery_list":
                    di.FilterData.SPName = "dbo.report_eds_manage";
                    // The parameter names and their values are passed as two comma-separated
                    // strings in the same order.
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cMode,@PVariant_Codes", "squery_list,@nOtborSq");
                    break;

                case "union_squerys":
                    di.FilterData.SPName = "dbo.union_report_select_squery_variant";
                    di.FilterData.SPInputParams = new SerializableStringDictionary();
                    // Unlike gsufv, LinkVar stays set here after being copied into @Otbor_link.
                    di.FilterData.SPInputParams.Add("@Otbor_link", di.LinkVar);
                    break;
                case "dict_doc_real_restrict":
                    di.FilterData.SPName = "dbo.Dict_Doc_Real_Restrict";
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cObjList", "");
                    break;
                case "maket_manage":
                    di.FilterData.SPName = "dbo.maket_manage";
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cMode, @maket_code", "get_all_variants_units, " + di.ObjectCode);
                    break;
                case "fullreportlist":
                    di.FilterData.SPName = "dbo.select_dict_varcalc";
                    di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@nMode", "2");
                    break;
                case "admin_jobs":
                    // A user who is not a sysadmin skips the rewrite, which leaves SPName as the
                    // raw alias and its parameters untouched.
                    if (userSession.ConnectionSettings.UserIsSysAdmin)
                    {
                        di.FilterData.SPName = "dbo.admin_jobs";
                        // GridKey is appended to the value string, so a null GridKey leaves the
                        // second value empty.
                        di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@nMode, @uJob_Id", "8, " + di.GridKey);
                    }
                    break;
                case "bpms_router_object_list":
                    di.FilterData.SPName = "dbo.bpms_router_object_list";
                    // The object parameters become the SP inputs and are cleared, so they are held
                    // in one place only.
                    di.FilterData.SPInputParams = di.ObjectParameters;
                    di.ObjectParameters = null;
                    break;
                // These full names pass through unchanged, and because they match here they skip
                // the AssertSpName call in the default branch.
                case "dbo.bpms_router_create_doc_list":
                    break;
                case "dbo.bpms_router_task_move_list":
                    break;
                case "dbo.fa_dict_comm_attr_list":
                    break;
                case "dbo.fa_get_folders":
                    break;
                case "dbo.fa_folder_controller":
                    di.FilterData.SPName = "dbo.fa_folder_controller";
                    di.FilterData.SPInputParams = di.ObjectParameters;
                    di.ObjectParameters = null;
                    break;
                default:
                    // Any other name that starts with dbo., in any case, goes with command
                    // arguments built from the session to DictionaryAdapter.AssertSpName, and the
                    // result becomes the new SPName.
                    if (di.FilterData.SPName.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
                    {
                        di.FilterData.SPName = DictionaryAdapter.AssertSpName(CoreManager.CreateCommandArguments(userSession), di);
                    }
                    else
                    {
                        // A bare alias is taken as a service mode of the document. It runs through
                        // EXECUTE_SERVICE_MODES with DocCode and CustomQueryMode, an @Result
                        // output and 5 ref cursors.
                        di.FilterData.SPName = "dbo.EXECUTE_SERVICE_MODES";
                        // A null DocCode or CustomQueryMode concatenates as an empty string.
                        di.FilterData.SPInputParams = Utils.StringDictionaryBySv("@cDocCode,@cModeCode", di.FilterData.DocCode + "," + di.FilterData.CustomQueryMode);
                        di.FilterData.SPOutputParams = Utils.StringDictionaryBySv("@Result", "0");
                        di.FilterData.RefCursors = 5;
                    }
                    break;

            }
        }

        public static void AdjustListParametersByBUserefNastr(Allabex.Meta.DomainObjects.OutcomeIdentifiers.DictionaryIdentifier identifier, int? bUseRefNastr)
        {
            if (!bUseRefNastr.HasValue)
                return;

            // A null ObjectParameters, or one with a null Dictionary, is replaced by a new
            // SerializableStringDictionary, so even a value of 0 leaves the identifier with a
            // parameter object.
            identifier.ObjectParameters = identifier.ObjectParameters?.Dictionary == null ? new SerializableStringDictionary() : identifier.ObjectParameters;
            var objectParams = identifier.ObjectParameters;

            // Only positive values add the document code. This reads FilterData.DocCode, so
            // FilterData must be set.
            if (bUseRefNastr > 0 && !objectParams.Dictionary.ContainsKey("@used_doc_code"))
            {
                objectParams.Dictionary.Add("@used_doc_code", identifier.FilterData.DocCode);
            }

            // Bits 1, 4 and 64 through 4096 all target @used_corr_type_code, while bits 2, 8 and
            // 32 target @used_account_type_code.
            if ((bUseRefNastr & 1) == 1 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_CORR_TYPE_SENDER");
            }

            if ((bUseRefNastr & 2) == 2 &&
                !objectParams.Dictionary.ContainsKey("@used_account_type_code"))
            {
                objectParams.Dictionary.Add("@used_account_type_code", "USED_ACC_TYPE_SENDER");
            }

            if ((bUseRefNastr & 4) == 4 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR");
            }

            if ((bUseRefNastr & 8) == 8 &&
                !objectParams.Dictionary.ContainsKey("@used_account_type_code"))
            {
                objectParams.Dictionary.Add("@used_account_type_code", "USED_ACC_TYPE");
            }

            if ((bUseRefNastr & 16) == 16 &&
                !objectParams.Dictionary.ContainsKey("@OtborOper"))
            {
                objectParams.Dictionary.Add("@OtborOper", "16");
            }

            if ((bUseRefNastr & 32) == 32 &&
                !objectParams.Dictionary.ContainsKey("@used_account_type_code"))
            {
                objectParams.Dictionary.Add("@used_account_type_code", "USE_TYPE_ACC_UCHR");
            }

            if ((bUseRefNastr & 64) == 64 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_POST");
            }

            if ((bUseRefNastr & 128) == 128 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_UCHR");
            }

            if ((bUseRefNastr & 256) == 256 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_GZ_BUY");
            }

            if ((bUseRefNastr & 512) == 512 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_GZ_ORG");
            }

            if ((bUseRefNastr & 1024) == 1024 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_GZ_COOR");
            }

            if ((bUseRefNastr & 2048) == 2048 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_GZ_RECEIVE");
            }

            if ((bUseRefNastr & 4096) == 4096 &&
                !objectParams.Dictionary.ContainsKey("@used_corr_type_code"))
            {
                objectParams.Dictionary.Add("@used_corr_type_code", "USE_TYPE_CORR_DICT");
            }

            // The two sum-kind bits store the flag number itself as the value, not a code string.
            // When both are set, 16384 wins.
            if ((bUseRefNastr & 16384) == 16384 &&
                !objectParams.Dictionary.ContainsKey("@used_sumkind_code"))
            {
                objectParams.Dictionary.Add("@used_sumkind_code", 16384);
            }

            if ((bUseRefNastr & 32768) == 32768 &&
                !objectParams.Dictionary.ContainsKey("@used_sumkind_code"))
            {
                objectParams.Dictionary.Add("@used_sumkind_code", 32768);
            }
        }
    }
}
