/*
 * Imports a category document into a local SQLite database inside one transaction, and offers two
 * static lookups over the stored categories and category-product links. runImport prepares the
 * statements, optionally with extra string columns named in the document's dataFields config. It
 * then loads every existing category and link key into maps, clears the isUpdated flag on all
 * categories, and inserts or updates each document record and its product links, moving each key
 * it touches from the existing map to an updated map. Whatever is left in the existing maps was
 * not in the document, and in COMPLETE mode those rows are inactivated before the commit. Keys are
 * matched case-insensitively by upper-casing, and any failure rolls the whole import back and is
 * reported in the returned result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using EcommerceStandardsDocuments;

/// <summary>
/// 
///     ESDDataImportCategory:
/// 
///         Processes the ESDocumentCategory documents.
/// 
///         If the data transfer mode is 'COMPLETE' then the system will verify that all existing records are 
///         contained in the transfer data.  Records not contained within the transfer file are marked 
///         has not active.
/// 
///         Note: Each transfer will completely review all existing data records even if they are not
///               included in the transfer document.  This logic is needed because the mode could
///               be changed between a 'PARTIAL' and 'COMPLETE'.
///              
/// </summary>
namespace PartsDBWebservice
{
    /// <summary>
    /// Holds state for one import. The prepared commands, the chosen update fields and the key maps
    /// are filled by runImport and never reset, so each document needs a new instance.
    /// </summary>
    public class ESDDataImportCategory
    {
        public const string IMPORT_LABEL = "Category";

        public const string CATEGORY_DEFAULT_LEVEL1_KEY_CATEGORY_ID = "-1";
        public const string CATEGORY_DEFAULT_LEVEL1_NAME = "Products";

        public const string CATEGORY_DEFAULT_LEVEL2_KEY_CATEGORY_ID = "-2";
        public const string CATEGORY_DEFAULT_LEVEL2_NAME = "All Products";
        
        /// <summary>
        /// Key columns are compared with !='', which also drops NULL keys because a comparison with
        /// NULL is never true in SQL. Both preRecordProcessing and getCategoryKeyIDs read this
        /// query.
        /// </summary>
        private const string SELECT_CATEGORY_SQL =
            "SELECT CategoryID, keyCategoryID " +
            "FROM category " +
            "WHERE keyCategoryID!=''";

        /// <summary>
        /// Link query for getProductCategoriesKeyIDs. The next one differs only by IsActive='Y' and
        /// is picked when onlyActive is true.
        /// </summary>
        private const string SELECT_PRODUCT_CATEGORY_SQL =
            "SELECT keyProductID, keyCategoryID " +
            "FROM category_product " +
            "WHERE keyCategoryID!='' and keyProductID !=''";

        private const string SELECT_PRODUCT_CATEGORY_ACTIVE_SQL =
            "SELECT keyProductID, keyCategoryID " +
            "FROM category_product " +
            "WHERE keyCategoryID!='' and keyProductID !='' and IsActive='Y'";

        /// <summary>
        /// A new category starts active and flagged as updated, with both timestamps set to the
        /// current Unix time in seconds times 1000, so the millisecond part is always zero. Only
        /// the key is given here; the other chosen columns are filled by the update that
        /// processRecords runs right after the insert.
        /// </summary>
        private const string CREATE_CATEGORY_SQL =
            "INSERT INTO category (keyCategoryID, createdDateTime, lastModifiedDateTime, isActive, isUpdated) " +
            "VALUES (?,STRFTIME('%s', 'now') * 1000, STRFTIME('%s', 'now') * 1000, 'Y','Y')";

        /// <summary>
        /// prepareDatabaseStatements replaces {0} with ',column = ?' pairs, so the SET list grows
        /// by one placeholder per chosen field while the CategoryID placeholder stays last. For
        /// example, with two chosen fields the statement has three placeholders and the id fills
        /// the third.
        /// </summary>
        private const string UPDATE_CATEGORY_SQL =
            "UPDATE category SET lastModifiedDateTime=STRFTIME('%s', 'now') * 1000, isActive='Y', isUpdated='Y' {0} WHERE CategoryID = ?";

        /// <summary>
        /// Returns the rowid of the last insert made on this connection. It is run right after each
        /// insert so that the id belongs to that row.
        /// </summary>
        private const string SELECT_NEW_RECORD_SQL = "SELECT last_insert_rowid()";

        /// <summary>
        /// Used only in COMPLETE mode for rows no record touched. It also clears isUpdated, so
        /// these rows do not look updated.
        /// </summary>
        private const string INACTIVATE_CATEGORY_SQL =
            "UPDATE category SET IsActive='N', isUpdated='N' WHERE CategoryID = ?";

        /// <summary>
        /// Has no WHERE clause, so it clears isUpdated on every category row, active or not.
        /// Processed rows get 'Y' again from the update statement, so after an import only
        /// categories named in the document carry 'Y'.
        /// </summary>
        private const string UN_UPDATE_CATEGORY_SQL =
            "UPDATE category SET isUpdated='N'";

        /// <summary>
        /// Loaded into categoryProductKeys before records are processed. Unlike categories, link
        /// rows get no isUpdated reset up front.
        /// </summary>
        private const string SELECT_CATEGORY_PRODUCT_SQL =
            "SELECT CategoryProductID, keyCategoryID, keyProductID " +
            "FROM category_product " +
            "WHERE keyCategoryID!='' AND keyProductID!=''";

        /// <summary>
        /// Reactivates an existing link named in the document and refreshes its modified time. It
        /// leaves the key columns as they are.
        /// </summary>
        private const string UPDATE_CATEGORY_PRODUCT_SQL =
            "UPDATE category_product " +
            "SET IsActive='Y', isUpdated='Y', lastModifiedDateTime = STRFTIME('%s', 'now') * 1000 " +
            "WHERE CategoryProductID = ?";

        private const string INACTIVATE_CATEGORY_PRODUCT_SQL =
            "UPDATE category_product SET IsActive='N', isUpdated='N' " +
            "WHERE CategoryProductID = ?";

        private const string CREATE_CATEGORY_PRODUCT_SQL =
            "INSERT INTO category_product (keyCategoryID, keyProductID, createdDateTime, lastModifiedDateTime, isActive, isUpdated) " +
            "VALUES (?, ?, STRFTIME('%s', 'now') * 1000, STRFTIME('%s', 'now') * 1000, 'Y', 'Y')";

        /// <summary>
        /// Lists the category columns that a dataFields config may name. prepareDatabaseStatements
        /// takes only the FIELD_TYPE_STRING entries, and the order of this array fixes the order of
        /// the SET clause and therefore of the bound values. The defaultValue is bound when the
        /// record property is null.
        /// </summary>
        public static ESDDataImportRecordField[] CATEGORY_FIELDS = new ESDDataImportRecordField[]
        {
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_ID, defaultValue = "0", fieldName = ESDRecordCategory.CATEGORY_ID},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.KEY_CATEGORY_ID},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.CATEGORY_CODE},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.KEY_CATEGORY_PARENT_ID},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.NAME},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.DESCRIPTION_1},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.DESCRIPTION_2},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.DESCRIPTION_3},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.DESCRIPTION_4},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.META_TITLE},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.META_KEYWORDS},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_STRING, defaultValue = "", fieldName = ESDRecordCategory.META_DESCRIPTION},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_BOOLEAN, defaultValue = "Y", fieldName = ESDRecordCategory.IS_ACTIVE},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_BOOLEAN, defaultValue = "Y", fieldName = ESDRecordCategory.IS_UPDATED},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME, defaultValue = "0", fieldName = ESDRecordCategory.CREATED_DATETIME},
            new ESDDataImportRecordField {dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME, defaultValue = "0", fieldName = ESDRecordCategory.LAST_MODIFIED_DATETIME},
        };

        private ESDocumentCategory esdCategory;

        /// <summary>
        /// All ten commands are created by prepareDatabaseStatements on the import connection and
        /// transaction, and they are disposed in the finally block of runImport.
        /// </summary>
        private SQLiteCommand sqlUpdateCategoryCommand;
        private SQLiteCommand sqlCreateCategoryCommand;
        private SQLiteCommand sqlInactivateCategoryCommand;
        private SQLiteCommand sqlSelectCategoryCommand;
        private SQLiteCommand sqlSelectNewRecordCommand;
        private SQLiteCommand sqlUnUpdateCategoryCommand;

        private SQLiteCommand sqlSelectCategoryProductCommand;
        private SQLiteCommand sqlUpdateCategoryProductCommand;
        private SQLiteCommand sqlInactivateCategoryProductCommand;
        private SQLiteCommand sqlCreateCategoryProductCommand;

        /// <summary>
        /// String fields chosen from the dataFields config, in CATEGORY_FIELDS order.
        /// processRecords binds one value per entry, in this order, before the CategoryID.
        /// </summary>
        private List<ESDDataImportRecordField> updateRecordFields = new List<ESDDataImportRecordField>();

        /// <summary>
        /// Replaced by the constructor. Only the exact, case-sensitive string COMPLETE makes
        /// postRecordProcessing inactivate unseen rows; any other value, null included, leaves
        /// those rows as they are.
        /// </summary>
        private string dataTransferMode = "COMPLETE";

        /// <summary>
        /// Maps the upper-cased category key to CategoryID for rows not yet seen in the document.
        /// It starts with every stored category, and each processed key is moved out, so whatever
        /// remains at the end is what COMPLETE mode inactivates.
        /// </summary>
        private Dictionary<string, int> categoryKeys = new Dictionary<string, int>();
        /// <summary>
        /// Keys already written during this import. A later record with the same key, in any letter
        /// case, is skipped.
        /// </summary>
        private Dictionary<string, int> categoryUpdatedKeys = new Dictionary<string, int>();

        /// <summary>
        /// Uses the same scheme for links: it is keyed by the pair of upper-cased category key and
        /// product key, and it holds CategoryProductID.
        /// </summary>
        private Dictionary<Tuple<string, string>, int> categoryProductKeys = new Dictionary<Tuple<string, string>, int>();
        /// <summary>
        /// Links created or reactivated during this import, so a pair repeated in the document is
        /// written only once.
        /// </summary>
        private Dictionary<Tuple<string, string>, int> categoryProductKeysUpdated = new Dictionary<Tuple<string, string>, int>();

        /// <summary>
        /// Only stores its arguments; no database work happens until runImport.
        /// </summary>
        public ESDDataImportCategory(ESDocumentCategory esdCategory, string dataTransferMode)
        {
            this.esdCategory = esdCategory;
            this.dataTransferMode = dataTransferMode;
        }

        /// <summary>
        /// Import the category document into the local database within a single transaction.
        /// </summary>
        public ESDocument runImport()
        {
            // Starts as an error result, and only a full pass through the commit switches it to
            // success. Every failure path therefore returns it with STATUS_ERROR and a replaced
            // message.
            var resultDocument = new WebResultHTTPResponse(ESDServerConstantsStatusCodes.STATUS_ERROR, "Unable to save the category data to the data set.");

            try
            {
                // Produce output to the console to show the instantiation of the import process.
                ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.LOADING_IMPORT, IMPORT_LABEL);

                // Each import opens its own connection to the file at LOCALDBFILEPATH. A failure
                // to create or open it lands in the outer catch below.
                SQLiteConnection databaseConnection =
                        new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH);

                databaseConnection.Open();
                    
                // Every statement prepared later is bound to this transaction, so the inserts,
                // updates and inactivations either all commit or all roll back together.
                var databaseTransaction = databaseConnection.BeginTransaction();

                try
                {
                    // Output to the console the start of the data processing transaction.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.BEGIN_TRANSACTION);

                    // Process the configurations provided with the category record set.
                    processConfigs(databaseConnection, databaseTransaction);

                    // Output to the console the end of the data processing transaction.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.DATABASE_PREPARE_STATEMENTS_COMPLETE);
                        
                    // Must run after processConfigs, because it uses the prepared select and reset
                    // commands, and before processRecords, which relies on the key maps filled
                    // here.
                    this.preRecordProcessing();

                    // Output to the console that the records are being processed.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.PROCESSING_RECORDS);

                    // Process the records.
                    this.processRecords();

                    // Output to the console the end of the data processing transaction.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.PROCESS_RECORDS_COMPLETE);

                    // Runs only after every record is processed, because the maps hold exactly the
                    // unseen rows only once all records have moved their keys out.
                    this.postRecordProcessing();

                    // Output to the console the end of the data processing transaction.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.END_TRANSACTION);

                    // Commit all changes to the database.
                    databaseTransaction.Commit();

                    // Output to the console that the document has been processed.
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.DATABASE_LOAD_COMPLETE, IMPORT_LABEL);

                    // Set only after Commit returns, so a failing commit still lands in the catch
                    // below with the error status kept.
                    resultDocument.resultStatus = ESDServerConstantsStatusCodes.STATUS_SUCCESS;
                    resultDocument.message = ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_DATA_PROCESSED];

                    return resultDocument;
                }
                catch (Exception loadException)
                {
                    // Rollback all changes to the database.
                    databaseTransaction.Rollback();

                    // Output to the console that the document could not be loaded.
                    resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR], IMPORT_LABEL) +
                                            " Error: " + loadException.Message;

                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
                }
                finally
                {
                    // The commands and the connection are closed on success and on failure. The
                    // returned result is produced before this runs.
                    foreach (SQLiteCommand command in new SQLiteCommand[] { sqlUpdateCategoryCommand, sqlCreateCategoryCommand, sqlInactivateCategoryCommand, sqlSelectCategoryCommand, sqlSelectNewRecordCommand,
                        sqlUnUpdateCategoryCommand, sqlSelectCategoryProductCommand, sqlUpdateCategoryProductCommand, sqlInactivateCategoryProductCommand, sqlCreateCategoryProductCommand })
                        if (command != null) command.Dispose();
                    databaseConnection.Close();
                }
            }
            catch (Exception loadException)
            {
                // Output to the console that the database could not be opened.
                resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR], IMPORT_LABEL) +
                                            " Error: " + loadException.Message;
                // This outer handler also receives exceptions raised by BeginTransaction, by
                // Rollback, or by the disposal and close in the finally block. It reports all of
                // them with the database-open message.
                ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
            }
            
            // Reached only on failure, because the success path returns inside the inner try.
            return resultDocument;
        }

        /// <summary>
        /// Process the meta configuration elements of the category document.  When the
        /// 'dataFields' value is provided the database statements are prepared from it, otherwise
        /// they are prepared with no data fields.
        /// </summary>
        private void processConfigs(SQLiteConnection databaseConnection, SQLiteTransaction databaseTransaction)
        {
            // Obtain the dataFields values and split them into an array if provided.
            if (esdCategory.configs != null && esdCategory.configs.ContainsKey(ESDocumentConstants.CONFIG_DATA_FIELDS))
            {
                // The dataFields value is a comma-separated list of column names. It is split
                // without trimming, so a list written as 'a, b' yields ' b' with a leading space,
                // which matches no field.
                string dataFieldsValues = esdCategory.configs[ESDocumentConstants.CONFIG_DATA_FIELDS];

                if (dataFieldsValues != null)
                {
                    prepareDatabaseStatements(databaseConnection, databaseTransaction, dataFieldsValues.Split(','));
                }
            }

            // Covers a missing configs map, a missing dataFields entry and a null value. The
            // statements are still prepared, and the category update then sets only the flags and
            // the modified time.
            if (sqlUpdateCategoryCommand == null)
                prepareDatabaseStatements(databaseConnection, databaseTransaction, new string[0]);
        }

        /// <summary>
        /// Create the prepared statement sql objects indicating the each of the fields to 
        /// be update in the record table when a document contains record changes.
        /// </summary>
        /// <param name="dataFieldNames"></param>
        private void prepareDatabaseStatements(SQLiteConnection databaseConnection, SQLiteTransaction databaseTransaction,
                                                string[] dataFieldNames)
        {
            string additionalUpdateFields = "";

            // The outer loop runs over CATEGORY_FIELDS, so the SET order follows that array rather
            // than the config order. A name listed twice is added only once, and names not in the
            // array are ignored, as are the id, flag and timestamp fields, which the statements set
            // themselves.
            for (int f = 0; f < CATEGORY_FIELDS.Length; f++)
            {
                for (int i = 0; i < dataFieldNames.Length; i++)
                {
                    if (CATEGORY_FIELDS[f].fieldName == dataFieldNames[i] && CATEGORY_FIELDS[f].dataType == ESDDataImportRecordField.FIELD_TYPE_STRING)
                    {
                        additionalUpdateFields += "," + CATEGORY_FIELDS[f].fieldName + " = ?";
                        // Kept in step with additionalUpdateFields: the n-th entry here fills the
                        // n-th added placeholder of the SET list.
                        updateRecordFields.Add(CATEGORY_FIELDS[f]);

                        // Leaving the inner loop at the first match is the step that stops a
                        // repeated name from adding a second placeholder.
                        break;
                    }
                }
            }

            try
            {
                // Update and create category records statements.
                sqlUpdateCategoryCommand = new SQLiteCommand(String.Format(UPDATE_CATEGORY_SQL, additionalUpdateFields),
                                                            databaseConnection, databaseTransaction);
                sqlUpdateCategoryCommand.Prepare();

                sqlCreateCategoryCommand = new SQLiteCommand(CREATE_CATEGORY_SQL, databaseConnection, databaseTransaction);
                sqlCreateCategoryCommand.Prepare();
                
                sqlInactivateCategoryCommand = new SQLiteCommand(INACTIVATE_CATEGORY_SQL, databaseConnection, databaseTransaction);
                sqlInactivateCategoryCommand.Prepare();

                sqlSelectCategoryCommand = new SQLiteCommand(SELECT_CATEGORY_SQL, databaseConnection, databaseTransaction);
                sqlSelectCategoryCommand.Prepare();

                sqlSelectNewRecordCommand = new SQLiteCommand(SELECT_NEW_RECORD_SQL, databaseConnection, databaseTransaction);
                sqlSelectNewRecordCommand.Prepare();

                sqlUnUpdateCategoryCommand = new SQLiteCommand(UN_UPDATE_CATEGORY_SQL, databaseConnection, databaseTransaction);
                sqlUnUpdateCategoryCommand.Prepare();


                sqlSelectCategoryProductCommand = new SQLiteCommand(SELECT_CATEGORY_PRODUCT_SQL, databaseConnection, databaseTransaction);
                sqlSelectCategoryProductCommand.Prepare();

                sqlUpdateCategoryProductCommand = new SQLiteCommand(UPDATE_CATEGORY_PRODUCT_SQL, databaseConnection, databaseTransaction);
                sqlUpdateCategoryProductCommand.Prepare();

                sqlInactivateCategoryProductCommand = new SQLiteCommand(INACTIVATE_CATEGORY_PRODUCT_SQL, databaseConnection, databaseTransaction);
                sqlInactivateCategoryProductCommand.Prepare();

                sqlCreateCategoryProductCommand = new SQLiteCommand(CREATE_CATEGORY_PRODUCT_SQL, databaseConnection, databaseTransaction);
                sqlCreateCategoryProductCommand.Prepare();
            }
            catch (Exception prepareException)
            {
                // Any failure while building a command is rethrown with the prepare-statements
                // label, keeping the original as the inner exception, so runImport rolls back.
                throw new Exception(ESDServerConstantsDatabaseMessages.DATABASE_PREPARE_STATEMENTS + " Error: " + prepareException.Message, prepareException);
            }
        }

        /// <summary>
        /// Load the existing category and category product keys and mark all categories as not updated.
        /// </summary>
        private void preRecordProcessing()
        {
            // Keys are upper-cased when stored, so two rows whose keys differ only in case
            // collapse to one entry, and the later row's CategoryID wins.
            SQLiteDataReader categoryDataReader = sqlSelectCategoryCommand.ExecuteReader();

            while (categoryDataReader.Read())
            {
                // NULL keys are already filtered out by the query; this check also drops rows with
                // a NULL CategoryID.
                if (!categoryDataReader.IsDBNull(0) &&
                    !categoryDataReader.IsDBNull(1))
                    categoryKeys[categoryDataReader.GetString(1).ToUpper()] = categoryDataReader.GetInt32(0);
            }

            categoryDataReader.Close();

            SQLiteDataReader categoryProductDataReader = sqlSelectCategoryProductCommand.ExecuteReader();

            while (categoryProductDataReader.Read())
            {
                if (!categoryProductDataReader.IsDBNull(0) &&
                    !categoryProductDataReader.IsDBNull(1) &&
                    !categoryProductDataReader.IsDBNull(2))
                {
                    // Both parts are upper-cased to match how processRecords builds its lookup
                    // pair.
                    var categoryProductKey = new Tuple<string, string>(categoryProductDataReader.GetString(1).ToUpper(),
                                                                       categoryProductDataReader.GetString(2).ToUpper());

                    categoryProductKeys[categoryProductKey] = categoryProductDataReader.GetInt32(0);
                }
            }

            // The isUpdated reset that follows runs after both readers are closed and before any
            // record is written, so the records processed next are the only categories that end
            // with isUpdated='Y'.
            categoryProductDataReader.Close();

            // Setup all records as not being updated.
            sqlUnUpdateCategoryCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Process the records contained within the document parameter.
        /// </summary>
        private void processRecords()
        {
            // A null record list processes nothing, and in COMPLETE mode postRecordProcessing then
            // inactivates every stored category and link.
            if (esdCategory != null &&
                esdCategory.dataRecords != null)
            {
                // The 1-based position of the record in dataRecords. Skipped records are counted
                // too, and the value is used in error messages.
                int recordCount = 0;
                
                foreach (ESDRecordCategory topLevelCategoryRecord in esdCategory.dataRecords)
                {
                    recordCount++;

                    // A record with a null, empty or blank key is skipped entirely, so it cannot
                    // mark any category or link as seen.
                    if (String.IsNullOrWhiteSpace(topLevelCategoryRecord.keyCategoryID))
                        continue;
                    
                    int categoryRecordID = 0;
                    
                    // A key that is not found leaves categoryRecordID at 0, which selects the
                    // insert path below.
                    categoryKeys.TryGetValue(topLevelCategoryRecord.keyCategoryID.ToUpper(), out categoryRecordID);

                    // This check comes after the lookup because a processed key has already been
                    // removed from categoryKeys. The lookup would then give 0 and, without this
                    // skip, insert a second row. The first record with a key wins, and the product
                    // list of a repeat is not read.
                    if (categoryUpdatedKeys.ContainsKey(topLevelCategoryRecord.keyCategoryID.ToUpper()))
                        continue;

                    if (categoryRecordID == 0)
                    {
                        // The insert has a single placeholder, filled with the key in the case
                        // given, not upper-cased.
                        sqlCreateCategoryCommand.Parameters.AddWithValue("@param1", topLevelCategoryRecord.keyCategoryID);

                        // Exactly one row must be inserted; any other count aborts the whole
                        // import and reports the record's position.
                        if (sqlCreateCategoryCommand.ExecuteNonQuery() == 1)
                        {
                            sqlCreateCategoryCommand.Parameters.Clear();

                            // The value from last_insert_rowid is converted to int here, because
                            // the new id is needed by the update that follows.
                            categoryRecordID = Convert.ToInt32(sqlSelectNewRecordCommand.ExecuteScalar());

                            // Added so that the move to categoryUpdatedKeys below treats new and
                            // existing categories alike.
                            categoryKeys.Add(topLevelCategoryRecord.keyCategoryID.ToUpper(), categoryRecordID);

                        }
                        else
                        {
                            throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR],
                                                                IMPORT_LABEL, recordCount));
                        }
                    }

                    // Placeholder numbering starts at 1 and advances only after a value is bound,
                    // so it ends one past the last field, where the CategoryID goes. With three
                    // chosen fields, the id is bound as @param4.
                    int columnCount = 1;

                    foreach (var dataRecordField in updateRecordFields)
                    {
                        try
                        {
                            switch (dataRecordField.fieldName)
                            {
                                case ESDRecordCategory.KEY_CATEGORY_ID:
                                    // Each case binds the record property, or the field's
                                    // defaultValue when the property is null. An empty string is
                                    // bound as it is.
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.keyCategoryID != null ? topLevelCategoryRecord.keyCategoryID : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.CATEGORY_CODE:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.categoryCode != null ? topLevelCategoryRecord.categoryCode : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.KEY_CATEGORY_PARENT_ID:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.keyCategoryParentID != null ? topLevelCategoryRecord.keyCategoryParentID : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.NAME:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.name != null ? topLevelCategoryRecord.name : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.DESCRIPTION_1:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.description1 != null ? topLevelCategoryRecord.description1 : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.DESCRIPTION_2:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.description2 != null ? topLevelCategoryRecord.description2 : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.DESCRIPTION_3:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.description3 != null ? topLevelCategoryRecord.description3 : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.DESCRIPTION_4:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.description4 != null ? topLevelCategoryRecord.description4 : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.META_TITLE:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.metaTitle != null ? topLevelCategoryRecord.metaTitle : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.META_KEYWORDS:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.metaKeywords != null ? topLevelCategoryRecord.metaKeywords : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.META_DESCRIPTION:
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.metaDescription != null ? topLevelCategoryRecord.metaDescription : dataRecordField.defaultValue);
                                    break;

                                case ESDRecordCategory.ITEM_ORDERING:
                                    // ordering is bound directly, with no default fallback.
                                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, topLevelCategoryRecord.ordering);
                                    break;

                                default:
                                    throw new Exception("Unsupported category field.");
                                
                            }

                            columnCount++;
                        }
                        catch (Exception processRecordException)
                        {
                            // Any binding failure is rethrown with the label, the inner message,
                            // the record position and the field name, which aborts the import.
                            throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_RECORD_ERROR],
                                                                IMPORT_LABEL, processRecordException.Message, recordCount, dataRecordField.fieldName));
                        }
                    }

                    // Add the unique identifier to the end of the data to indicate the row
                    // to update based on the result count.

                    sqlUpdateCategoryCommand.Parameters.AddWithValue("@param" + columnCount, categoryRecordID);

                    // Zero rows updated means the CategoryID matches no row, which aborts the
                    // import. On success the parameters are cleared so that the next record starts
                    // binding from @param1.
                    if (sqlUpdateCategoryCommand.ExecuteNonQuery() > 0)
                    {
                        sqlUpdateCategoryCommand.Parameters.Clear();

                        // Moving the key out of categoryKeys marks the category as seen, so
                        // postRecordProcessing will not inactivate it.
                        categoryKeys.Remove(topLevelCategoryRecord.keyCategoryID.ToUpper());
                        categoryUpdatedKeys.Add(topLevelCategoryRecord.keyCategoryID.ToUpper(), categoryRecordID);
                    }
                    else
                    {
                        throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_RECORD_ERROR],
                                                            IMPORT_LABEL, recordCount, categoryRecordID));
                    }

                    //
                    // Process the keyProducts.
                    //
                    if (topLevelCategoryRecord.keyProductIDs != null)
                    {
                        for (int j = 0; j < topLevelCategoryRecord.keyProductIDs.Length; j++)
                        {
                            string keyProductID = topLevelCategoryRecord.keyProductIDs[j];

                            // Pairs are compared upper-cased, so links that differ only in case
                            // count as one. A null entry in keyProductIDs throws here and rolls
                            // back the whole import.
                            var categoryProductKey = new Tuple<string, string>(topLevelCategoryRecord.keyCategoryID.ToUpper(), keyProductID.ToUpper());
                            int categoryProductID = 0;

                            // A pair already written during this import is skipped, whichever
                            // record listed it first.
                            if (categoryProductKeysUpdated.ContainsKey(categoryProductKey))
                                continue;

                            // A pair missing from the stored links is inserted; a stored one is
                            // reactivated by its id.
                            if (!categoryProductKeys.TryGetValue(categoryProductKey, out categoryProductID))
                            {
                                // The new link stores both keys in the case given by the document.
                                sqlCreateCategoryProductCommand.Parameters.AddWithValue("@param1", topLevelCategoryRecord.keyCategoryID);
                                sqlCreateCategoryProductCommand.Parameters.AddWithValue("@param2", keyProductID);

                                if (sqlCreateCategoryProductCommand.ExecuteNonQuery() == 1)
                                {
                                    sqlCreateCategoryProductCommand.Parameters.Clear();

                                    // The new link id goes only into the updated map. It was never
                                    // in categoryProductKeys, so nothing needs removing.
                                    categoryProductID = Convert.ToInt32(sqlSelectNewRecordCommand.ExecuteScalar());

                                    categoryProductKeysUpdated[categoryProductKey] = categoryProductID;
                                }
                                else
                                {
                                    throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.PRODUCT_LINK_INSERT_RECORD_ERROR],
                                                                            IMPORT_LABEL, recordCount, categoryRecordID));
                                }
                            }
                            else
                            {
                                // Reactivates the stored link by its CategoryProductID and
                                // refreshes its modified time.
                                sqlUpdateCategoryProductCommand.Parameters.AddWithValue("@param1", categoryProductID);

                                sqlUpdateCategoryProductCommand.ExecuteNonQuery();
                                sqlUpdateCategoryProductCommand.Parameters.Clear();

                                // Removing the pair from categoryProductKeys keeps COMPLETE mode
                                // from inactivating it.
                                categoryProductKeys.Remove(categoryProductKey);
                                
                                categoryProductKeysUpdated[categoryProductKey] = categoryProductID;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inactivate the categories and category product links not contained within a complete transfer.
        /// </summary>
        private void postRecordProcessing()
        {
            // In any other mode nothing is inactivated, but categories left out of the document
            // still end with isUpdated='N' from the reset in preRecordProcessing.
            if (dataTransferMode == "COMPLETE")
            {
                //
                // Inactive records not updated that are not reviewed within this document.
                //
                try
                {
                    // categoryKeys now holds only the categories no record touched, and each one
                    // is set inactive by its CategoryID with one statement per row. Example: with
                    // 10 stored categories of which 7 are named by records with non-blank keys, 3
                    // rows are inactivated.
                    foreach (int categoryItemRecordID in categoryKeys.Values)
                    {
                        sqlInactivateCategoryCommand.Parameters.AddWithValue("@param1", categoryItemRecordID);
                        sqlInactivateCategoryCommand.ExecuteNonQuery();
                        sqlInactivateCategoryCommand.Parameters.Clear();
                    }
                }
                catch (Exception inactivateException)
                {
                    // A failure is rethrown with the inactivate message and the original as the
                    // inner exception, so runImport rolls back everything, including the records
                    // already written.
                    throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_INACTIVATE_EXCEPTION],
                                                        IMPORT_LABEL, inactivateException.Message), inactivateException);
                }


                try
                {
                    // Links are handled the same way. Any stored pair that no record listed is set
                    // inactive, including links of categories that were just inactivated.
                    foreach (int categoryProductID in categoryProductKeys.Values)
                    {
                        sqlInactivateCategoryProductCommand.Parameters.AddWithValue("@param1", categoryProductID);
                        sqlInactivateCategoryProductCommand.ExecuteNonQuery();
                        sqlInactivateCategoryProductCommand.Parameters.Clear();
                    }
                }
                catch (Exception inactivateException)
                {
                    throw new Exception(String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.PRODUCT_LINK_INACTIVATE_EXCEPTION],
                                                        IMPORT_LABEL, inactivateException.Message), inactivateException);
                }
            }
        }

        /// <summary>
        /// Obtain the category record identifiers keyed by the upper case key category identifier.
        /// </summary>
        /// <param name="keyCategoryIDs"></param>
        /// <returns></returns>
        public static ESDocument getCategoryKeyIDs(out Dictionary<string, int> keyCategoryIDs)
        {
            // Needs no instance and runs on its own connection with no transaction. The result
            // document reports success or the error, while the map comes back through the out
            // parameter.
            var resultDocument = new ESDocument(ESDServerConstantsStatusCodes.STATUS_ERROR, "Unable to obtain category key Identifiers from the database.");
            // Assigned first so that the caller always receives a dictionary. It is empty if the
            // database cannot be opened, and otherwise holds whatever was read before any failure.
            keyCategoryIDs = new Dictionary<string, int>();

            try
            {
                SQLiteConnection databaseConnection =
                        new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH);

                databaseConnection.Open();

                try
                {
                    SQLiteCommand selectCategorySQLCommand = new SQLiteCommand(SELECT_CATEGORY_SQL, databaseConnection);

                    SQLiteDataReader categoryDataReader = selectCategorySQLCommand.ExecuteReader();

                    while (categoryDataReader.Read())
                    {
                        // Keys are upper-cased as in preRecordProcessing, so callers must
                        // upper-case a key before looking it up. For keys that differ only in
                        // case, the later row wins.
                        if (!categoryDataReader.IsDBNull(0) &&
                            !categoryDataReader.IsDBNull(1))
                            keyCategoryIDs[categoryDataReader.GetString(1).ToUpper()] = categoryDataReader.GetInt32(0);
                    }

                    categoryDataReader.Close();

                    // Success carries an empty message, and the finally block below still closes
                    // the connection after this return.
                    resultDocument.resultStatus = ESDServerConstantsStatusCodes.STATUS_SUCCESS;
                    resultDocument.message = "";
                        
                    return resultDocument;
                }
                catch (Exception loadException)
                {
                    // Output to the console that the document could not be loaded.
                    resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR],
                                                            IMPORT_LABEL) + " Error: " + loadException.Message;
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
                }
                finally
                {
                    databaseConnection.Close();
                }
            }
            catch (Exception loadException)
            {
                // Output to the console that the database could not be opened.
                resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR],
                                                        IMPORT_LABEL) + " Error: " + loadException.Message;
                ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
            }

            // Reached only on failure, with STATUS_ERROR and the error message.
            return resultDocument;
        }


        /// <summary>
        /// Groups stored links by product key, mapping each product key to the list of category
        /// keys linked to it, optionally only active links. Like getCategoryKeyIDs, it reads on its
        /// own connection with no transaction.
        /// </summary>
        public static ESDocument getProductCategoriesKeyIDs(out Dictionary<string, List<string>> categoryProductsKeyIDs,
                                                            bool onlyActive)
        {
            var resultDocument = new ESDocument(ESDServerConstantsStatusCodes.STATUS_ERROR, "Unable to obtain product category key Identifiers from the database.");

            categoryProductsKeyIDs = new Dictionary<string, List<string>>();
            // Reused for every row to hold the list of the current product.
            List<string> keyCategoryIDs = null;

            try
            {
                SQLiteConnection databaseConnection =
                        new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH);

                databaseConnection.Open();

                try
                {
                    // onlyActive selects the query that also requires IsActive='Y'; both queries
                    // skip empty and NULL keys.
                    SQLiteCommand selectProductCategorySQLCommand = new SQLiteCommand(onlyActive ? SELECT_PRODUCT_CATEGORY_ACTIVE_SQL : SELECT_PRODUCT_CATEGORY_SQL, databaseConnection);

                    SQLiteDataReader categoryProductDataReader = selectProductCategorySQLCommand.ExecuteReader();

                    while (categoryProductDataReader.Read())
                    {
                        if (!categoryProductDataReader.IsDBNull(0) &&
                            !categoryProductDataReader.IsDBNull(1))
                        {
                            // Unlike the other lookups, these keys keep their stored case, so
                            // product keys that differ in case form separate entries.
                            string keyProductID = categoryProductDataReader.GetString(0);
                            string keyCategoryID = categoryProductDataReader.GetString(1);

                            // The first row for a product creates its list, and later rows append
                            // to that same list, so a category key appears once per matching row.
                            // Example: rows (P1,C1), (P1,C2) and (P2,C1) give P1 with [C1, C2] and
                            // P2 with [C1].
                            if (!categoryProductsKeyIDs.TryGetValue(keyProductID, out keyCategoryIDs))
                            {
                                keyCategoryIDs = new List<string>();
                                categoryProductsKeyIDs[keyProductID] = keyCategoryIDs;
                            }

                            keyCategoryIDs.Add(keyCategoryID);
                        }
                    }

                    categoryProductDataReader.Close();

                    resultDocument.resultStatus = ESDServerConstantsStatusCodes.STATUS_SUCCESS;
                    resultDocument.message = "";

                    return resultDocument;
                }
                catch (Exception loadException)
                {
                    // Output to the console that the document could not be loaded.
                    resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR],
                                                            IMPORT_LABEL) + " Error: " + loadException.Message;
                    ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.LOADING_DOCUMENT_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
                }
                finally
                {
                    databaseConnection.Close();
                }
            }
            catch (Exception loadException)
            {
                // Output to the console that the database could not be opened.
                resultDocument.message = String.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR],
                                                        IMPORT_LABEL) + " Error: " + loadException.Message;
                ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDServerConstantsDatabaseMessages.DATABASE_OPEN_ERROR, IMPORT_LABEL, "", "", "", "Error: " + loadException.Message);
            }

            // As in getCategoryKeyIDs, the dictionary is returned through the out parameter even
            // on error, either empty or partly filled.
            return resultDocument;
        }
    }
}
