/*
 * Builds the "required data" part of a GKN request from a DataSet, in two schema flavours: the Std
 * builders take a Smev2Data, and the V3 builders take a bare DataSet. Each builder reads request
 * fields from table 0, row 0, builds one payload type (KPT, KS_ZU_KS, KV or cadastral passport)
 * and wraps it as RequiredData.Item. For V3, Resolve is the entry point: it picks the builder from
 * an object code. Object details come from FillObject, Fill3Object and Get3ObjectType, or, for KV,
 * from table 1 through Get3KVObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Std = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGKN.STDRequestGKN;
using V3 = Allabex.SMU.XML.Data.XML.Rosreestr.Requests.RequestGKN_v3_0_2;

namespace web_core.Models.SMU
{
	public static partial class Smev
	{
		public static partial class GknAdapter
		{
			private static partial class GetRequiredData
			{
				/// <summary>
				/// Std KPT request: the cadastral number is required, and a null cell fails at
				/// ToString, while Orient stays null unless the cell holds a value.
				/// </summary>
				private static Std.RequiredData GknKpt(Smev2Data smev2Data)
				{
					Std.KPT kpt = new Std.KPT
					{
						CadastralNumber = DataSetUtils.GetCellValue(smev2Data.Data, 0, 0, "CadastralNumber").ToString()
					};

					// Опциональные поля.
					object val = DataSetUtils.GetCellValue(smev2Data.Data, 0, 0, "Orient");
					if (!val.IsNullOrDBNullOrEmpty())
						kpt.Orient = val.ToString();

					Std.RequiredData requiredData = new Std.RequiredData
					{
						Item = kpt
					};

					return requiredData;
				}

				/// <summary>
				/// The object lot is filled by FillObject from the same DataSet that smev2Data
				/// carries, then wrapped as KS_ZU_KS.
				/// </summary>
				private static Std.RequiredData GknKsZuKs(Smev2Data smev2Data)
				{
					Std.tObjectLot objectLot = new Std.tObjectLot();
					FillObject(smev2Data, objectLot, smev2Data.Data);

					Std.KS_ZU_KS ksZuKs = new Std.KS_ZU_KS
					{
						ObjectLot = objectLot
					};

					Std.RequiredData requiredData = new Std.RequiredData
					{
						Item = ksZuKs
					};

					return requiredData;
				}

				/// <summary>
				/// Same lot-filling path as GknKsZuKs, but the lot is wrapped in a KV payload.
				/// </summary>
				private static Std.RequiredData GknKv(Smev2Data smev2Data)
				{
					Std.tObjectLot objectLot = new Std.tObjectLot();
					FillObject(smev2Data, objectLot, smev2Data.Data);

					Std.KV kv = new Std.KV
					{
						ObjectLot = objectLot
					};

					Std.RequiredData requiredData = new Std.RequiredData
					{
						Item = kv
					};

					return requiredData;
				}

				/// <summary>
				/// The cadastral passport takes a tObject, not a tObjectLot, so FillObject is
				/// called with the other target type.
				/// </summary>
				private static Std.RequiredData GknZuKp(Smev2Data smev2Data)
				{
					Std.tObject obj = new Std.tObject();
					FillObject(smev2Data, obj, smev2Data.Data);

					Std.CadastralPassport cadastralPassport = new Std.CadastralPassport
					{
						Object = obj
					};

					Std.RequiredData requiredData = new Std.RequiredData
					{
						Item = cadastralPassport
					};

					return requiredData;
				}
			}

			private static class Get3RequiredData
			{
				/// <summary>
				/// Matching is case-insensitive through ToLower, so "GknKv" and "GKNKV" both reach
				/// GknKv; a null objCode throws NullReferenceException, and an unknown code throws
				/// an Exception that names the code.
				/// </summary>
				public static V3.RequiredData Resolve(string objCode, DataSet data)
				{
					switch (objCode.ToLower())
					{
						case "gknkpt":
							return GknKpt(data);
						case "gknkszuks":
							return GknKsZuKs(data);
						case "gknkv":
							return GknKv(data);
						case "msugknzukp":
							return GknZuKp(data);
						default:
							throw new Exception("Не определён метод для " + objCode + ".");
					}
				}

				/// <summary>
				/// When Orient is non-empty, it is both appended to the cadastral number after a
				/// colon and set as Orient; for example "77:01:0001001" with orient "5" gives
				/// CadastralNumber "77:01:0001001:5".
				/// </summary>
				private static V3.RequiredData GknKpt(DataSet data)
				{
					string cadastralNumber = DataSetUtils.GetCellValue(data, 0, 0, "CadastralNumber").To<string>();
					string orient = DataSetUtils.GetCellValue(data, 0, 0, "Orient").To<string>();
					if (!string.IsNullOrEmpty(orient))
						cadastralNumber = cadastralNumber + ":" + orient;

					V3.KPT kpt = new V3.KPT
					{
						CadastralNumber = cadastralNumber
					};

					if (!string.IsNullOrEmpty(orient))
						kpt.Orient = orient;

					V3.RequiredData requiredData = new V3.RequiredData
					{
						Item = kpt
					};

					return requiredData;
				}

				private static V3.RequiredData GknKsZuKs(DataSet data)
				{
					V3.KsZuKs ksZuKs = new V3.KsZuKs
					{
						Object = Get3ObjectType(data)
					};

					// Опциональные поля.
					object val = DataSetUtils.GetCellValue(data, 0, 0, "KsDate");
					// KSDate is set only when the KsDate cell has a value, converted with
					// To<DateTime>; otherwise it keeps its default.
					if (!val.IsNullOrDBNullOrEmpty())
						ksZuKs.KSDate = val.To<DateTime>();

					V3.RequiredData requiredData = new V3.RequiredData
					{
						Item = ksZuKs
					};

					return requiredData;
				}

				private static V3.RequiredData GknKv(DataSet data)
				{
					V3.KV kv = new V3.KV
					{
						Object = Get3KVObject(data)
					};

					V3.RequiredData requiredData = new V3.RequiredData
					{
						Item = kv
					};

					return requiredData;
				}

				/// <summary>
				/// Object type and land type are read from table 1, row 0. The literal type code
				/// selects a Parcel, and every other code yields a Realty filled by Fill3Object.
				/// </summary>
				private static V3.KVObject Get3KVObject(DataSet data)
				{
					V3.KVObject kvObject = new V3.KVObject();

					string objectType = DataSetUtils.GetCellValue(data, 1, 0, "ObjectType").ToString();
					if (objectType == "002001001000")
					{
						V3.Parcel parcel = new V3.Parcel();
						Fill3Object(parcel, data);

						string landType = DataSetUtils.GetCellValue(data, 1, 0, "LandType").ToString();

						// Contours are added only for this exact land-type text and only when a
						// Contours table exists with at least one row; each row's Num becomes one
						// entry, in row order.
						if (landType == "Многоконтурный земельный участок" && data.Tables.Contains("Contours") && data.Tables["Contours"].Rows.Count > 0)
						{
							V3.Contours contours = new V3.Contours
							{
								NumberRecord = new List<string>(data.Tables["Contours"].Rows.Count)
							};

							foreach (DataRow row in data.Tables["Contours"].Rows.Cast<DataRow>())
							{
								string number = row["Num"].ToString();
								contours.NumberRecord.Add(number);
							}

							// Item1ElementName must be set together with Item1 so the serializer
							// knows which choice element Item1 represents.
							parcel.Item1ElementName = V3.ParcelItem1ChoiceType.Contours;
							parcel.Item1 = contours;
						}

						// A land type cannot equal both texts, so at most one of the Contours and
						// EntryParcels branches sets Item1.
						if (landType == "Единое землепользование" && data.Tables.Contains("EntryParcels") && data.Tables["EntryParcels"].Rows.Count > 0)
						{
							V3.EntryParcels entryParcels = new V3.EntryParcels
							{
								CadastralNumber = new List<string>(data.Tables["EntryParcels"].Rows.Count)
							};

							foreach (DataRow row in data.Tables["EntryParcels"].Rows.Cast<DataRow>())
							{
								object val = row["CadastralNumber"];
								// Rows with an empty cadastral number are skipped rather than
								// added as blanks.
								if (val.IsNullOrDBNullOrEmpty())
									continue;

								string cadastralNumber = val.ToString();
								// Separators are inserted into the growing string:
								// "770100010010055" becomes "77:0100010010055", then
								// "77:01:00010010055", then "77:01:0001001:0055". A value under 11
								// characters makes Insert throw ArgumentOutOfRangeException.
								if (cadastralNumber != null && !cadastralNumber.Contains(":"))
									cadastralNumber = cadastralNumber.Insert(2, ":").Insert(5, ":").Insert(13, ":");

								entryParcels.CadastralNumber.Add(cadastralNumber);
							}

							parcel.Item1ElementName = V3.ParcelItem1ChoiceType.EntryParcels;
							parcel.Item1 = entryParcels;
						}

						kvObject.Item = parcel;
					}
					else
					{
						V3.Realty realty = new V3.Realty();
						Fill3Object(realty, data);
						kvObject.Item = realty;
					}

					return kvObject;
				}

				/// <summary>
				/// Same object source as GknKsZuKs, wrapped as a cadastral passport with no
				/// optional date.
				/// </summary>
				private static V3.RequiredData GknZuKp(DataSet data)
				{
					V3.CadastralPassport cadastralPassport = new V3.CadastralPassport
					{
						Object = Get3ObjectType(data)
					};

					V3.RequiredData requiredData = new V3.RequiredData
					{
						Item = cadastralPassport
					};

					return requiredData;
				}
			}
		}
	}
}
