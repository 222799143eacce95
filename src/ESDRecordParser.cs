/*
 * Turns single JSON records from the parts web service into ESD record objects and adds them to
 * collections the caller owns and passes in on each call. Every method handles one record per call
 * and reads fields through UtilsDataParserWebServiceJSON using the record, set and page indexes.
 * The list builders compare the current key with lastKeyRecordID from the previous call, so the
 * caller must keep that string across calls over a result set. The dictionary builders instead
 * merge rows that share a vehicle, model-year or category key into one entry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EcommerceStandardsDocuments;

namespace PartsDBWebservice
{
    /// <summary>
    /// All members are static, so any state shared between calls lives in the ref strings and
    /// collections each caller passes in.
    /// </summary>
    public class ESDRecordParser
    {
        /// <summary>
        /// Unix epoch in UTC; subtracting it from a UTC DateTime gives the span used for
        /// millisecond timestamps in the model-year builder.
        /// </summary>
        private static readonly System.DateTime UNIX_TIME_EPOCH_UTC = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds a maker from the ID and Make fields and appends it unless its ID equals
        /// lastKeyRecordID. Only adjacent repeats are skipped: IDs A, A, B, A add three makers. The
        /// maker is returned either way, but a skipped one carries only keyMakerID.
        /// </summary>
        public static ESDRecordMaker addMakerRecordToList(
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            List<ESDRecordMaker> recordList,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams)
        {
            ESDRecordMaker maker = new ESDRecordMaker();
            maker.keyMakerID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("ID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            if (lastKeyRecordID != maker.keyMakerID)
            {
                // ID feeds both the key and the maker code, and Make feeds both name and orgName,
                // so each pair starts out equal.
                maker.makerCode = UtilsDataParserWebServiceJSON.getRecordFieldValueString("ID", dataRecord, recordIndex, recordSetIndex, pageNumber);
                maker.name = UtilsDataParserWebServiceJSON.getRecordFieldValueString("Make", dataRecord, recordIndex, recordSetIndex, pageNumber);
                maker.orgName = UtilsDataParserWebServiceJSON.getRecordFieldValueString("Make", dataRecord, recordIndex, recordSetIndex, pageNumber);
                // Name and code joined by a hyphen, e.g. name Alpha and code 7 give Alpha-7.
                maker.makerSearchCode = maker.name + "-" + maker.makerCode;

                recordList.Add(maker);
            }

            // Updated even when the maker was skipped, so the next call compares against this
            // record's ID.
            lastKeyRecordID = maker.keyMakerID;

            return maker;
        }

        /// <summary>
        /// Appends a maker model that holds only the MakeID and Model keys, skipping it when the
        /// combined key equals lastKeyRecordID, so consecutive rows for the same make and model
        /// collapse into one entry.
        /// </summary>
        public static ESDRecordMakerModel addMakerModelGeneralRecordToList(
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            List<ESDRecordMakerModel> recordList,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams)
        {
            ESDRecordMakerModel makerModel = new ESDRecordMakerModel();

            makerModel.keyMakerID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("MakeID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            makerModel.keyMakerModelID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("Model", dataRecord, recordIndex, recordSetIndex, pageNumber); //Model is model ID
            // The combined key keeps makes that share a model value apart: MakeID 5 with Model 20
            // gives 5-20, which differs from 6-20.
            if (lastKeyRecordID != makerModel.keyMakerID + "-" + makerModel.keyMakerModelID)
            {

                recordList.Add(makerModel);
            }

            lastKeyRecordID = makerModel.keyMakerID + "-" + makerModel.keyMakerModelID;

            return makerModel;
        }

        /// <summary>
        /// Expands one vehicle record into one maker model per year from YearFrom to YearTo, keyed
        /// by VehicleID plus year. A new key gets names, codes and the full attribute profile; a
        /// key already present only gains this record's country attribute. Returns the entry for
        /// the last year handled, or null when no year is handled.
        /// </summary>
        public static ESDRecordMakerModel addMakerModelYearRecordToDictionary(
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            Dictionary<string, ESDRecordMakerModel> recordList,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams)
        {
            ESDRecordMakerModel makerModel = null;

            string keyMakerID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("MakeID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            string keyMakerModelID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("Model", dataRecord, recordIndex, recordSetIndex, pageNumber);
            string modelID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("VehicleID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            int modelYearFrom = UtilsDataParserWebServiceJSON.getRecordFieldValueInt("YearFrom", dataRecord, recordIndex, recordSetIndex, pageNumber);
            int modelYearTo = UtilsDataParserWebServiceJSON.getRecordFieldValueInt("YearTo", dataRecord, recordIndex, recordSetIndex, pageNumber);

            //Handle "current" year records
            if (modelYearFrom > 0 && modelYearTo == 0) modelYearTo = DateTime.Now.Year;

            // Both years must be positive and all three IDs non-blank; otherwise nothing is added
            // and lastKeyRecordID keeps its previous value.
            if (modelYearFrom > 0 && modelYearTo > 0 && !String.IsNullOrWhiteSpace(keyMakerID) && !String.IsNullOrWhiteSpace(keyMakerModelID) && !String.IsNullOrWhiteSpace(modelID))
            {
                // The range is inclusive: YearFrom 2010 and YearTo 2012 give keys V-2010, V-2011
                // and V-2012 for VehicleID V. If YearFrom is greater than YearTo, the loop never
                // runs.
                for (int modelYear = modelYearFrom; modelYear <= modelYearTo; modelYear++)
                {
                    // This lookup key must match the keyMakerModelID set below, since that field
                    // is the key given to Add; if they differed, a repeated vehicle-year would be
                    // missed here and Add would throw on the duplicate.
                    if (!recordList.TryGetValue(modelID + "-" + modelYear, out makerModel))
                    {
                        makerModel = new ESDRecordMakerModel();
                        makerModel.keyMakerID = keyMakerID;
                        // The model key is VehicleID plus year; the Model field is only checked
                        // for presence above.
                        makerModel.keyMakerModelID = modelID + "-" + modelYear;
                        // Each settings path may contain {modelYear}, which is replaced by the
                        // current year so the path can point at year-specific data.
                        makerModel.modelCode = UtilsDataParserWebServiceJSON.getRecordFieldValueString(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_CODE_JSON_PATH.Replace("{modelYear}", modelYear.ToString()), dataRecord, recordIndex, recordSetIndex, pageNumber);
                        makerModel.modelSearchCode = UtilsDataParserWebServiceJSON.getRecordFieldValueString(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_SEARCH_CODE_JSON_PATH.Replace("{modelYear}", modelYear.ToString()), dataRecord, recordIndex, recordSetIndex, pageNumber);
                        makerModel.name = UtilsDataParserWebServiceJSON.getRecordFieldValueString(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_NAME_JSON_PATH.Replace("{modelYear}", modelYear.ToString()), dataRecord, recordIndex, recordSetIndex, pageNumber);                
                        // Milliseconds from the Unix epoch to noon UTC on 1 January of the model
                        // year; for 1970 this is 12 hours, 43200000.
                        makerModel.releasedDate = (long)(new DateTime(modelYear, 1, 1, 12, 0, 0, DateTimeKind.Utc) - UNIX_TIME_EPOCH_UTC).TotalMilliseconds;
                        makerModel.createdDate = makerModel.releasedDate;
                        makerModel.groupClass = UtilsDataParserWebServiceJSON.getRecordFieldValueString(ESDWebServiceSettings.WEB_SERVICE_PARTSDB_MODEL_GROUP_CLASS_JSON_PATH.Replace("{modelYear}", modelYear.ToString()), dataRecord, recordIndex, recordSetIndex, pageNumber);

                        List<ESDRecordAttributeValue> attrValues = new List<ESDRecordAttributeValue>();

                        // The list is attached before it is filled, so values added in the loop
                        // below appear on the record.
                        makerModel.attributes = attrValues;

                        foreach (ESDRecordAttribute attr in ESDWebServiceSettings.modelAttributeProfile.attributes)
                        {
                            string stringValue = "";
                            decimal numVal = 0;

                            if (attr.dataType == ESDRecordAttribute.DATA_TYPE_NUMBER)
                            {
                                numVal = UtilsDataParserWebServiceJSON.getRecordFieldValueDecimal(attr.keyAttributeID, dataRecord, recordIndex, 0, recordSetIndex, pageNumber);
                            }
                            else
                            {
                                stringValue = UtilsDataParserWebServiceJSON.getRecordFieldValueString(attr.keyAttributeID, dataRecord, recordIndex, recordSetIndex, pageNumber);
                            }

                            // Kept only if the text is non-blank or the number non-zero, so a
                            // numeric attribute equal to 0 is dropped.
                            if (!String.IsNullOrWhiteSpace(stringValue) || numVal != 0)
                            {
                                ESDRecordAttributeValue attrValue = new ESDRecordAttributeValue();
                                attrValue.keyAttributeProfileID = ESDWebServiceSettings.modelAttributeProfile.keyAttributeProfileID;
                                attrValue.keyAttributeID = attr.keyAttributeID;
                                attrValue.stringValue = stringValue;
                                attrValue.numberValue = numVal;

                                attrValues.Add(attrValue);
                            }

                        }
                        recordList.Add(makerModel.keyMakerModelID, makerModel);
                    }
                    else
                    {
                        // A later record for an existing vehicle-year only appends country values;
                        // names, codes, dates and other attributes stay as the first record set
                        // them. Nothing checks for repeats, so the same country can be appended
                        // twice.
                        List<ESDRecordAttributeValue> attrValues = makerModel.attributes;

                        foreach (ESDRecordAttribute attr in ESDWebServiceSettings.modelAttributeProfile.attributes)
                        {
                            string stringValue = "";
                            decimal numVal = 0;

                            if (attr.keyAttributeID == ESDWebServiceSettings.MODEL_KEY_ATTRIBUTE_ID_COUNTRY)
                            {
                                if (attr.dataType == ESDRecordAttribute.DATA_TYPE_NUMBER)
                                {
                                    numVal = UtilsDataParserWebServiceJSON.getRecordFieldValueDecimal(attr.keyAttributeID, dataRecord, recordIndex, 0, recordSetIndex, pageNumber);
                                }
                                else
                                {
                                    stringValue = UtilsDataParserWebServiceJSON.getRecordFieldValueString(attr.keyAttributeID, dataRecord, recordIndex, recordSetIndex, pageNumber);
                                }

                                if (!String.IsNullOrWhiteSpace(stringValue) || numVal != decimal.Zero)
                                {
                                    ESDRecordAttributeValue attrValue = new ESDRecordAttributeValue();
                                    attrValue.keyAttributeProfileID = ESDWebServiceSettings.modelAttributeProfile.keyAttributeProfileID;
                                    attrValue.keyAttributeID = attr.keyAttributeID;
                                    attrValue.stringValue = stringValue;
                                    attrValue.numberValue = numVal;

                                    attrValues.Add(attrValue);
                                }
                            }
                        }
                    }

                    // Set once per year, so after the loop it holds the last year's key, e.g.
                    // M-V-2012 for MakeID M.
                    lastKeyRecordID = makerModel.keyMakerID + "-" + makerModel.keyMakerModelID;
                }
            }

            return makerModel;
        }

        /// <summary>
        /// Builds a category from its ID, name, description and parent ID and appends it unless its
        /// ID equals lastKeyRecordID. As with makers, only consecutive repeats are skipped, and a
        /// skipped category carries just its key.
        /// </summary>
        public static ESDRecordCategory addCategoryRecordToList(
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            List<ESDRecordCategory> recordList,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams
            )
        {
            ESDRecordCategory category = new ESDRecordCategory();

            category.keyCategoryID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            if (lastKeyRecordID != category.keyCategoryID)
            {
                category.categoryCode = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryID", dataRecord, recordIndex, recordSetIndex, pageNumber);
                category.name = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryName", dataRecord, recordIndex, recordSetIndex, pageNumber);
                category.description1 = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryDescription", dataRecord, recordIndex, recordSetIndex, pageNumber);
                // Parent ID is stored as read, with no check that the parent is in the list.
                category.keyCategoryParentID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryParentID", dataRecord, recordIndex, recordSetIndex, pageNumber);

                recordList.Add(category);
            }

            lastKeyRecordID = category.keyCategoryID;

            return category;
        }

        /// <summary>
        /// Groups product numbers by category ID, creating a category's list the first time that
        /// category appears. Rows with a blank category or product are ignored and return null;
        /// otherwise the returned list is the object stored in the dictionary. There is no
        /// duplicate check, so a repeated row adds its product twice.
        /// </summary>
        public static List<string> addCategoryProductRecordToDictionary
        (
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            Dictionary<string, List<string>> recordDictionary,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams
        )
        {
            string keyCategoryID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("CategoryID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            string keyProductID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("ProductNr", dataRecord, recordIndex, recordSetIndex, pageNumber);
            List<string> productIDs = null;

            if (!String.IsNullOrWhiteSpace(keyCategoryID) && !String.IsNullOrWhiteSpace(keyProductID))
            {
                if (!recordDictionary.TryGetValue(keyCategoryID, out productIDs))
                {
                    productIDs = new List<string>();

                    // The list is stored before the add, so the Add below updates the dictionary
                    // entry through the shared reference.
                    recordDictionary[keyCategoryID] = productIDs;
                }

                productIDs.Add(keyProductID);
            }

            return productIDs;
        }

        /// <summary>
        /// Collects vehicle-to-product mappings keyed by VehicleID and keeps only rows whose
        /// BrandID equals the BrandID in requestParams. Each accepted row appends a new mapping
        /// with its product and QtyPer quantity, so three matching rows give a list of three.
        /// Rejected rows return null and leave the dictionary unchanged.
        /// </summary>
        public static List<ESDRecordMakerModelMapping> addMakerModelMappingRecordToDictionary
        (
            JToken dataRecord,
            int recordNumber,
            int recordSetIndex,
            int recordIndex,
            int pageNumber,
            ref string lastKeyRecordID,
            ref string lastKeyRecordID2,
            ref string lastKeyRecordID3,
            Dictionary<string, List<ESDRecordMakerModelMapping>> recordDictionary,
            HashSet<string> uniqueKeyRecordIDList,
            JObject requestParams
        )
        {
            ESDRecordMakerModelMapping makerModelMapping = new ESDRecordMakerModelMapping();

            string keyProductID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("ProductNr", dataRecord, recordIndex, recordSetIndex, pageNumber);
            string keyMakerModelID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("VehicleID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            string brandID = UtilsDataParserWebServiceJSON.getRecordFieldValueString("BrandID", dataRecord, recordIndex, recordSetIndex, pageNumber);
            decimal quantity = UtilsDataParserWebServiceJSON.getRecordFieldValueDecimal("QtyPer", dataRecord, recordIndex, 1, recordSetIndex, pageNumber);
            List<ESDRecordMakerModelMapping> makerModelMappings = null;

            // The brand test is an exact string match against the request's BrandID as text.
            if (!String.IsNullOrWhiteSpace(keyMakerModelID) && !String.IsNullOrWhiteSpace(keyProductID) && requestParams["BrandID"].ToString() == brandID)
            {
                if (!recordDictionary.TryGetValue(keyMakerModelID, out makerModelMappings))
                {
                    makerModelMappings = new List<ESDRecordMakerModelMapping>();

                    recordDictionary[keyMakerModelID] = makerModelMappings;
                }

                // Brand is used only for filtering and is not stored on the mapping.
                makerModelMapping.keyMakerModelID = keyMakerModelID;
                makerModelMapping.keyProductID = keyProductID;
                makerModelMapping.quantity = quantity;

                makerModelMappings.Add(makerModelMapping);
            }

            return makerModelMappings;
        }
    }
}
