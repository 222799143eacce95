/*
 * Imports a document of maker models and their attribute values into the local SQLite database
 * inside a single transaction, and reports the outcome as a result document. runImport opens the
 * connection and then runs processConfigs, preRecordProcessing, processRecords and
 * postRecordProcessing in that order before committing; any exception rolls the whole import back.
 * The prepared commands, the key dictionaries and the list of fields to update are instance state:
 * the earlier steps fill them and the later steps consume them. Existing rows are matched by
 * upper-cased keys, so matching ignores case. In "COMPLETE" mode, rows that no document record
 * matched are marked inactive at the end. getMakerModelKeyIDs is a separate static read of the
 * same key-to-ID mapping.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace PartsDBWebservice
{
	public class ESDDataImportMakerModel
	{
		/// <summary>
		/// Rows with an empty KeyMakerModelID are left out, so they are never matched by an import
		/// and are never inactivated by one.
		/// </summary>
		private const string SELECT_MAKER_MODEL_SQL = "SELECT MakerModelID, KeyMakerModelID FROM maker_model WHERE KeyMakerModelID!=''";
		/// <summary>
		/// Both timestamps are whole Unix seconds times 1000, so they are in milliseconds and
		/// always end in 000. Only the key is bound here; the other columns are filled by the
		/// update that runs straight after the insert.
		/// </summary>
		private const string CREATE_MAKER_MODEL_SQL = "INSERT INTO maker_model (KeyMakerModelID, CreatedDateTime, LastModifiedDateTime, IsActive, IsUpdated) VALUES (?,STRFTIME('%s', 'now') * 1000, STRFTIME('%s', 'now') * 1000, 'Y','Y')";
		/// <summary>
		/// The {0} slot sits after the fixed assignments and before WHERE. It takes the ",field =
		/// ?" fragments built in prepareDatabaseStatements, so the MakerModelID placeholder is
		/// always the last one.
		/// </summary>
		private const string UPDATE_MAKER_MODEL_SQL = "UPDATE maker_model SET lastModifiedDateTime=STRFTIME('%s', 'now') * 1000, IsActive='Y', IsUpdated='Y' {0} WHERE MakerModelID = ?";
		private const string SELECT_NEW_RECORD_SQL = "SELECT last_insert_rowid()";
		private const string INACTIVATE_MAKER_MODEL_SQL = "UPDATE maker_model SET IsActive='N', IsUpdated='N' WHERE MakerModelID = ?";
		/// <summary>
		/// There is no WHERE clause, so this clears IsUpdated on every row. After a successful
		/// import, IsUpdated='Y' marks exactly the rows that were created or updated in this run.
		/// </summary>
		private const string UN_UPDATE_MAKER_MODEL_SQL = "UPDATE maker_model SET IsUpdated='N'";

		/// <summary>
		/// Each row is keyed on the model key, the attribute key, the string value and the number
		/// value together. A change to either value therefore matches no existing row and produces
		/// a new row instead.
		/// </summary>
		private const string SELECT_MAKER_MODEL_ATTRIBUTE_VALUE_SQL = "SELECT ModelAttributeValueID, KeyMakerModelID, KeyAttributeID, StringValue, NumberValue FROM model_attribute_value WHERE KeyMakerModelID!='' AND KeyAttributeID!=''";
		private const string INACTIVATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL = "UPDATE model_attribute_value SET IsActive='N', IsUpdated='N' WHERE ModelAttributeValueID = ?";
		private const string CREATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL = "INSERT INTO model_attribute_value (KeyMakerModelID, KeyAttributeID, StringValue, NumberValue, CreatedDateTime, LastModifiedDateTime, IsActive, IsUpdated) VALUES (?, ?, ?, ?, STRFTIME('%s', 'now') * 1000, STRFTIME('%s', 'now') * 1000, 'Y', 'Y')";
		private const string UPDATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL = "UPDATE model_attribute_value SET StringValue=?, NumberValue=?, IsActive = 'Y', IsUpdated='Y', LastModifiedDateTime = STRFTIME('%s', 'now') * 1000 WHERE ModelAttributeValueID = ?";

		/// <summary>
		/// These are the only names accepted in the "dataFields" config. Their order here, not the
		/// order in the config, sets the order of the SET fragments and of the bound parameters.
		/// </summary>
		public static ESDDataImportRecordField[] MAKER_MODEL_FIELDS = {
			new ESDDataImportRecordField { fieldName = "makerModelID", defaultValue = "0", dataType = ESDDataImportRecordField.FIELD_TYPE_ID },
			new ESDDataImportRecordField { fieldName = "keyMakerModelID", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "keyMakerID", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "modelCode", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "modelSubCode", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "name", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "modelSearchCode", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "groupClass", defaultValue = "", dataType = ESDDataImportRecordField.FIELD_TYPE_STRING },
			new ESDDataImportRecordField { fieldName = "releasedDate", defaultValue = "0", dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME },
			new ESDDataImportRecordField { fieldName = "createdDate", defaultValue = "0", dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME },
			new ESDDataImportRecordField { fieldName = "isActive", defaultValue = "Y", dataType = ESDDataImportRecordField.FIELD_TYPE_BOOLEAN },
			new ESDDataImportRecordField { fieldName = "isUpdated", defaultValue = "Y", dataType = ESDDataImportRecordField.FIELD_TYPE_BOOLEAN },
			new ESDDataImportRecordField { fieldName = "createdDateTime", defaultValue = "0", dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME },
			new ESDDataImportRecordField { fieldName = "lastModifiedDateTime", defaultValue = "0", dataType = ESDDataImportRecordField.FIELD_TYPE_DATETIME }
		};


		public const string IMPORT_LABEL = "MakerModel";

		private EcommerceStandardsDocuments.ESDocumentMakerModel esdMakerModel;

		private SQLiteCommand sqlUpdateMakerModelCommand;
		private SQLiteCommand sqlCreateMakerModelCommand;
		private SQLiteCommand sqlInactivateMakerModelCommand;
		private SQLiteCommand sqlSelectMakerModelCommand;
		private SQLiteCommand sqlSelectNewRecordCommand;
		private SQLiteCommand sqlUnUpdateMakerModelCommand;

		private SQLiteCommand sqlSelectMakerModelAttributeValueCommand;
		private SQLiteCommand sqlInactivateMakerModelAttributeValueCommand;
		private SQLiteCommand sqlCreateMakerModelAttributeValueCommand;
		private SQLiteCommand sqlUpdateMakerModelAttributeValueCommand;
		
		/// <summary>
		/// Filled by prepareDatabaseStatements and read in the same order by processRecords. That
		/// order must match the placeholder order in the update SQL.
		/// </summary>
		private List<ESDDataImportRecordField> updateRecordFields = new List<ESDDataImportRecordField>();

		/// <summary>
		/// The constructor replaces this value. Only the exact, case-sensitive value "COMPLETE"
		/// triggers inactivation in postRecordProcessing.
		/// </summary>
		private string dataTransferMode = "COMPLETE";

		/// <summary>
		/// Maps upper-cased KeyMakerModelID to MakerModelID. Each key is removed once its record is
		/// updated, so after processRecords it holds only the rows the document did not mention.
		/// </summary>
		private Dictionary<string, int> makerModelKeys = new Dictionary<string, int>();
		/// <summary>
		/// Holds the keys already handled in this run, so a later record with the same key, in any
		/// case, is skipped whole, together with its attributes.
		/// </summary>
		private Dictionary<string, int> makerModelUpdatedKeys = new Dictionary<string, int>();
		
		/// <summary>
		/// Keyed as (model key, attribute key, string value, number value), with the strings
		/// upper-cased. Like makerModelKeys, it is emptied as rows are matched, and what remains is
		/// inactivated.
		/// </summary>
		private Dictionary<Tuple<string, string, string, decimal>, int> makerModelAttributeValueKeys = new Dictionary<Tuple<string, string, string, decimal>, int>();
		/// <summary>
		/// Takes both newly created and updated attribute value rows. Rows created here never enter
		/// makerModelAttributeValueKeys, so they can't be inactivated in the same run.
		/// </summary>
		private Dictionary<Tuple<string, string, string, decimal>, int> makerModelAttributeValueKeysUpdated = new Dictionary<Tuple<string, string, string, decimal>, int>();

		/// <summary>
		/// Maps upper-cased attribute key to the data type from the model attribute profile. It is
		/// filled in preRecordProcessing.
		/// </summary>
		private Dictionary<string, string> attributes = new Dictionary<string, string>();


		public ESDDataImportMakerModel(EcommerceStandardsDocuments.ESDocumentMakerModel esdMakerModel, string dataTransferMode)
		{
			this.esdMakerModel = esdMakerModel;
			this.dataTransferMode = dataTransferMode;
		}


		public EcommerceStandardsDocuments.ESDocument runImport()
		{
			// Starts as an error result and only becomes success after the commit. Every failure
			// path returns it with a message attached.
			WebResultHTTPResponse esdResult = new WebResultHTTPResponse(ESDServerConstantsStatusCodes.STATUS_ERROR, "Unable to save the makerModel data to the data set.");

			try 
			{
				ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_IMPORT_DATA, IMPORT_LABEL);
				
				// If opening the connection throws, the outer catch reports it as a connection
				// error and no transaction exists to roll back.
				SQLiteConnection connection = new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH);
				connection.Open();

				// Every prepared command is bound to this transaction, so all inserts, updates and
				// inactivations commit or roll back together.
				SQLiteTransaction transaction = connection.BeginTransaction(); 

				try
				{
					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS_CONFIGS);
					// This must run first, because the later steps use the commands it prepares.
					this.processConfigs(connection, transaction);
					
					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PRE_PROCESS);
					// This must run before processRecords so that the key dictionaries hold the
					// existing rows and the IsUpdated flags have been reset.
					this.preRecordProcessing();
					
					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_PROCESS);
					this.processRecords();
					
					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_POST_PROCESS);
					this.postRecordProcessing();

					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ATTEMPT_COMMIT_CHANGES);
					transaction.Commit();

					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_IMPORT_SUCCESS, IMPORT_LABEL);

					esdResult.resultStatus = ESDServerConstantsStatusCodes.STATUS_SUCCESS;
					esdResult.message = ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_DATA_PROCESSED];
				}
				catch (Exception importException)
				{
					// Any exception from the four steps lands here, including a failure on a
					// single record. Nothing from the import is kept.
					transaction.Rollback();

					esdResult.message = string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT], IMPORT_LABEL) + " Error: " + importException.Message;

					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT, IMPORT_LABEL, "", "", "", "Error: " + importException.Message);
				}
				finally
				{
					// Some commands may still be null if preparation failed partway, hence the
					// null check. Disposal happens whether the import succeeded or not.
					foreach (SQLiteCommand command in new SQLiteCommand[] { sqlUpdateMakerModelCommand, sqlCreateMakerModelCommand, sqlInactivateMakerModelCommand, sqlSelectMakerModelCommand, sqlSelectNewRecordCommand,
						sqlUnUpdateMakerModelCommand, sqlSelectMakerModelAttributeValueCommand, sqlInactivateMakerModelAttributeValueCommand, sqlCreateMakerModelAttributeValueCommand, sqlUpdateMakerModelAttributeValueCommand })
						if (command != null) command.Dispose();
					connection.Close();
				}
			}
			catch (Exception generalException)
			{
				esdResult.message = string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_CONNECTION], IMPORT_LABEL) + " Error: " + generalException.Message;

				ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_CONNECTION, IMPORT_LABEL, "", "", "", "Error: " + generalException.Message);
			}

			return esdResult;
		}



		/// <summary>
		/// If the configs hold no "dataFields", the commands are prepared with no data fields, so
		/// an update only refreshes the timestamps and flags.
		/// </summary>
		private void processConfigs(SQLiteConnection databaseConnection, SQLiteTransaction databaseTransaction)
		{
			// Process the ESD Document configs
			if (esdMakerModel.configs != null &&
				esdMakerModel.configs.ContainsKey(EcommerceStandardsDocuments.ESDocumentConstants.CONFIG_DATA_FIELDS))
			{
				// Set the data fields needed
				string dataFields = esdMakerModel.configs[EcommerceStandardsDocuments.ESDocumentConstants.CONFIG_DATA_FIELDS];
				// When the key exists with a null value, the code falls through to the empty
				// preparation below.
				if (dataFields != null)
				{
					this.prepareDatabaseStatements(databaseConnection, databaseTransaction, dataFields.Split(','));
				}
			}

			// This covers configs that are null, that lack the dataFields key or that hold a null
			// value. Either way, the commands are prepared exactly once.
			if (sqlUpdateMakerModelCommand == null)
				this.prepareDatabaseStatements(databaseConnection, databaseTransaction, new string[0]);
		}
		/// <summary>
		/// Builds the SET list from MAKER_MODEL_FIELDS order, not the order in dataFields, and
		/// ignores names that are not in that array, and the id, flags and record timestamps, which
		/// the statements set themselves. For "name,modelCode" the SQL gets ",modelCode = ?,name =
		/// ?", in array order.
		/// </summary>
		private void prepareDatabaseStatements(SQLiteConnection databaseConnection, SQLiteTransaction databaseTransaction, string[] dataFieldNames)
		{
			// Determine what to include for the update statements
			string sqlUpdateDataFields = "";

			for (int j = 0; j < MAKER_MODEL_FIELDS.Length; j++)
			{
				for (int i = 0; i < dataFieldNames.Length; i++)
				{
					// Matching is exact and case-sensitive, and Split does not trim, so " name"
					// does not match "name". Only string fields and names ending in "Date" pass:
					// releasedDate and createdDate qualify, createdDateTime does not.
					if (MAKER_MODEL_FIELDS[j].fieldName == dataFieldNames[i] && (MAKER_MODEL_FIELDS[j].dataType == ESDDataImportRecordField.FIELD_TYPE_STRING || MAKER_MODEL_FIELDS[j].fieldName.EndsWith("Date")))
					{
						sqlUpdateDataFields += "," + MAKER_MODEL_FIELDS[j].fieldName + " = ?";
						// Only these fields get values in processRecords, each through its own
						// case there.
						updateRecordFields.Add(MAKER_MODEL_FIELDS[j]);
						// Stopping at the first match means a name repeated in the config, as in
						// "name,name", adds its fragment and its field only once.
						break;
					}
				}
			}

			try 
			{
				// Prepare the database commands
				sqlUpdateMakerModelCommand = new SQLiteCommand(string.Format(UPDATE_MAKER_MODEL_SQL, sqlUpdateDataFields), databaseConnection, databaseTransaction);
				sqlUpdateMakerModelCommand.Prepare();

				sqlCreateMakerModelCommand = new SQLiteCommand(CREATE_MAKER_MODEL_SQL, databaseConnection, databaseTransaction);
				sqlCreateMakerModelCommand.Prepare();

				sqlInactivateMakerModelCommand = new SQLiteCommand(INACTIVATE_MAKER_MODEL_SQL, databaseConnection, databaseTransaction);
				sqlInactivateMakerModelCommand.Prepare();

				sqlSelectMakerModelCommand = new SQLiteCommand(SELECT_MAKER_MODEL_SQL, databaseConnection, databaseTransaction);
				sqlSelectMakerModelCommand.Prepare();

				// last_insert_rowid returns the row ID of the latest insert on this connection. It
				// is read right after each create, before any other insert can run.
				sqlSelectNewRecordCommand = new SQLiteCommand(SELECT_NEW_RECORD_SQL, databaseConnection, databaseTransaction);
				sqlSelectNewRecordCommand.Prepare();
				
				sqlUnUpdateMakerModelCommand = new SQLiteCommand(UN_UPDATE_MAKER_MODEL_SQL, databaseConnection, databaseTransaction);
				sqlUnUpdateMakerModelCommand.Prepare();

				// Maker Model Attribute Value
				sqlInactivateMakerModelAttributeValueCommand = new SQLiteCommand(INACTIVATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL, databaseConnection, databaseTransaction);
				sqlInactivateMakerModelAttributeValueCommand.Prepare();

				sqlCreateMakerModelAttributeValueCommand = new SQLiteCommand(CREATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL, databaseConnection, databaseTransaction);
				sqlCreateMakerModelAttributeValueCommand.Prepare();

				sqlSelectMakerModelAttributeValueCommand = new SQLiteCommand(SELECT_MAKER_MODEL_ATTRIBUTE_VALUE_SQL, databaseConnection, databaseTransaction);
				sqlSelectMakerModelAttributeValueCommand.Prepare();

				sqlUpdateMakerModelAttributeValueCommand = new SQLiteCommand(UPDATE_MAKER_MODEL_ATTRIBUTE_VALUE_SQL, databaseConnection, databaseTransaction);
				sqlUpdateMakerModelAttributeValueCommand.Prepare();
			}
			catch (Exception databaseException)
			{
				// The original exception is kept as the inner exception. runImport's catch then
				// rolls back.
				throw new Exception(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_PREPARE_IMPORT + " Error: " + databaseException.Message, databaseException);
			}
		}
		private void preRecordProcessing()
		{
			// Maker Model
			// Retrieve all of the current records from the data base.
			SQLiteDataReader sqlData = sqlSelectMakerModelCommand.ExecuteReader();

			while (sqlData.Read())
			{
				// Stored the retrieved key values imported in the previous imported.
				if (!sqlData.IsDBNull(0) &&
					!sqlData.IsDBNull(1))
				{
					// If two stored keys differ only in case, the one read later overwrites the
					// earlier, and the overwritten row can then no longer be matched or
					// inactivated.
					makerModelKeys[sqlData.GetString(1).ToUpper()] = sqlData.GetInt32(0);
				} 
			}
			sqlData.Close();


			// Maker Model Attribute Value
			
			// Retrieve all of the current records from the data base.
			sqlData = sqlSelectMakerModelAttributeValueCommand.ExecuteReader();

			while (sqlData.Read())
			{
				// Stored the retrieved key values imported in the previous imported.
				if (!sqlData.IsDBNull(0) &&
					!sqlData.IsDBNull(1) &&
					!sqlData.IsDBNull(2))
				{
					// A null string value keys as "", as a document value without a string does.
					// The number is read as a decimal so it can match the document's numberValue
					// in the tuple key.
					Tuple<string, string, string, decimal> keys = new Tuple<string, string, string, decimal>(sqlData.GetString(1).ToUpper(), sqlData.GetString(2).ToUpper(), sqlData.IsDBNull(3) ? "" : sqlData.GetString(3).ToUpper(),sqlData.GetDecimal(4));
					makerModelAttributeValueKeys[keys] = sqlData.GetInt32(0);
				} 
			}
			sqlData.Close();


			// Before starting and updating procedure for this import, reset the IsUpadated value in the database.
			sqlUnUpdateMakerModelCommand.ExecuteNonQuery();

			foreach (EcommerceStandardsDocuments.ESDRecordAttribute esdAttribute in ESDWebServiceSettings.modelAttributeProfile.attributes)
			{
				// Keys are upper-cased like the other lookups, and a later duplicate in the
				// profile overwrites an earlier one.
				attributes[esdAttribute.keyAttributeID.ToUpper()] = esdAttribute.dataType;
			}
		}
		private void processRecords()
		{
			// Process the ESD Document data records
			if (esdMakerModel != null &&
				esdMakerModel.dataRecords != null)
			{
				// This counts every record, skipped ones included, so error messages give the
				// 1-based position of the record in the document.
				int recordCount = 0;

				// Maker Model
				foreach (EcommerceStandardsDocuments.ESDRecordMakerModel esdRecord in esdMakerModel.dataRecords)
				{
					recordCount++;

					// Skip if there is no key
					if (string.IsNullOrWhiteSpace(esdRecord.keyMakerModelID))
					{
						continue;
					}
					
					int makerModelID=0;
					// A key that is not found leaves makerModelID at 0, which the next steps take
					// to mean that no row exists yet.
					makerModelKeys.TryGetValue(esdRecord.keyMakerModelID.ToUpper(), out makerModelID);
					if(makerModelUpdatedKeys.ContainsKey(esdRecord.keyMakerModelID.ToUpper()))
					{
						// This key has been recorded as an update.
						continue;
					}

					// A new row gets only its key, flags and timestamps here. It then falls
					// through to the same update as an existing row, which writes the selected
					// data fields.
					if (makerModelID == 0)
					{
						// Create the new record
						sqlCreateMakerModelCommand.Parameters.AddWithValue("@param1", esdRecord.keyMakerModelID);

						if (sqlCreateMakerModelCommand.ExecuteNonQuery() == 1)
						{
							sqlCreateMakerModelCommand.Parameters.Clear();

							makerModelID = Convert.ToInt32(sqlSelectNewRecordCommand.ExecuteScalar());

							// Add the key IDs to our list for deactivation
							makerModelKeys.Add(esdRecord.keyMakerModelID.ToUpper(), makerModelID);
						}
						else
						{
							throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT], IMPORT_LABEL, recordCount));
						}
					}

					// Example: if updateRecordFields holds [modelCode, name], then @param1 =
					// modelCode, @param2 = name and @param3 = makerModelID, which matches
					// ",modelCode = ?,name = ?" followed by WHERE MakerModelID = ?.
					int parameterCount = 1;

					// Explicit which field to update
					foreach (ESDDataImportRecordField recordField in updateRecordFields)
					{
						try 
						{
							switch (recordField.fieldName)
							{
								case "keyMakerModelID":
									// String fields fall back to the field's default "" when the
									// record's value is null, so a null never reaches the column.
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.keyMakerModelID != null) ? esdRecord.keyMakerModelID : recordField.defaultValue);
									break;

								case "keyMakerID":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.keyMakerID != null) ? esdRecord.keyMakerID : recordField.defaultValue);
									break;
									
								case "modelCode":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.modelCode != null) ? esdRecord.modelCode : recordField.defaultValue);
									break;

								case "modelSubCode":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.modelSubCode != null) ? esdRecord.modelSubCode : recordField.defaultValue);
									break;

								case "name":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.name != null) ? esdRecord.name : recordField.defaultValue);
									break;
		
								case "modelSearchCode":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.modelSearchCode != null) ? esdRecord.modelSearchCode : recordField.defaultValue);
									break;
		
								case "groupClass":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, (esdRecord.groupClass != null) ? esdRecord.groupClass : recordField.defaultValue);
									break;
								
								case "releasedDate":
									// Date values are bound as the record holds them, with no
									// fallback to the default.
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, esdRecord.releasedDate);
									break;

								case "createdDate":
									sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, esdRecord.createdDate);
									break;
								// This is reached only if prepareDatabaseStatements admits a field
								// that has no case here. A string field added to
								// MAKER_MODEL_FIELDS also needs a case, or every record will fail.
								default : 
									throw new Exception("Unsupported makerModel field.");
							}

							parameterCount++;
						}
						catch (Exception dataException)
						{
							throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_UPDATE_UNKNOWN_RECORD_FIELD], IMPORT_LABEL, dataException.Message, recordCount, recordField.fieldName));
						}
					}

					sqlUpdateMakerModelCommand.Parameters.AddWithValue("@param" + parameterCount, makerModelID);

					// With no data fields, the update still refreshes lastModifiedDateTime and the
					// flags. Zero affected rows aborts the whole import.
					if (sqlUpdateMakerModelCommand.ExecuteNonQuery() > 0)
					{
						sqlUpdateMakerModelCommand.Parameters.Clear();
						
						// Removing the key keeps postRecordProcessing from inactivating this row.
						// Adding it to makerModelUpdatedKeys makes a later duplicate record skip.
						makerModelKeys.Remove(esdRecord.keyMakerModelID.ToUpper());
						makerModelUpdatedKeys.Add(esdRecord.keyMakerModelID.ToUpper(), makerModelID);
					}
					else
					{
						throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_UPDATE_UNKNOWN_RECORD_FIELD], IMPORT_LABEL, recordCount, makerModelID));
					}
				

					if (esdRecord.attributes != null)
					{
						// Maker Model Attribute Value
						for (int j = 0; j < esdRecord.attributes.Count;j++)
						{
							EcommerceStandardsDocuments.ESDRecordAttributeValue esdMakerModelAttributeValueRecord = esdRecord.attributes[j];
							
						{ 
							// Example: model "ab1", attribute "colour", stringValue "Red",
							// numberValue 0 gives ("AB1","COLOUR","RED",0). This matches a stored
							// "RED" or "red" with 0, but not "Red" with 1.
							Tuple<string, string, string, decimal> keys = new Tuple<string, string, string, decimal>(esdRecord.keyMakerModelID.ToUpper(), esdMakerModelAttributeValueRecord.keyAttributeID.ToUpper(),esdMakerModelAttributeValueRecord.stringValue != null ? esdMakerModelAttributeValueRecord.stringValue.ToUpper():"", esdMakerModelAttributeValueRecord.numberValue);
							
							int makerModelAttributeValueID=0;
							// A repeat of the same model, attribute and values within this import
							// is skipped. This continue moves on to the next attribute of the
							// record.
							if(makerModelAttributeValueKeysUpdated.ContainsKey(keys))
							{
								// This key has been recorded as an update.
								continue;
							}
							else if(!makerModelAttributeValueKeys.TryGetValue(keys, out makerModelAttributeValueID))
							{
								// Create the new record
								sqlCreateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param1", esdRecord.keyMakerModelID);
								sqlCreateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param2", esdMakerModelAttributeValueRecord.keyAttributeID);
								sqlCreateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param3", esdMakerModelAttributeValueRecord.stringValue);
								sqlCreateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param4", esdMakerModelAttributeValueRecord.numberValue);

								if (sqlCreateMakerModelAttributeValueCommand.ExecuteNonQuery() == 1)
								{
									sqlCreateMakerModelAttributeValueCommand.Parameters.Clear();

									// The new row is recorded only as updated, so it is neither
									// matched again from makerModelAttributeValueKeys nor
									// inactivated.
									makerModelAttributeValueID = Convert.ToInt32(sqlSelectNewRecordCommand.ExecuteScalar());

									// Add the key IDs to our list for deactivation
									makerModelAttributeValueKeysUpdated[keys] = makerModelAttributeValueID;
								}
								else
								{
									throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_ASSIGN_MAPPED_RECORD], IMPORT_LABEL, "", recordCount, makerModelID));
								}
							}
							else
							{
								// Update existing record
								sqlUpdateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param1", esdMakerModelAttributeValueRecord.stringValue);
								// Because the lookup key includes both values, a match means the
								// stored values already equal these apart from string case. This
								// update mainly rewrites the case and refreshes the flags and
								// timestamp.
								sqlUpdateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param2", esdMakerModelAttributeValueRecord.numberValue);
								sqlUpdateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param3", makerModelAttributeValueID);

								if (sqlUpdateMakerModelAttributeValueCommand.ExecuteNonQuery() == 1)
								{
									sqlUpdateMakerModelAttributeValueCommand.Parameters.Clear();

									// Removing the key keeps this row out of the inactivation pass
									// in postRecordProcessing.
									makerModelAttributeValueKeys.Remove(keys);
									makerModelAttributeValueKeysUpdated[keys] = makerModelAttributeValueID;
								}
								else
								{
									throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_ASSIGN_MAPPED_RECORD], IMPORT_LABEL, "", recordCount, makerModelID));
								}
							}
						}
						}
					}
				}
			}
		}

		private void postRecordProcessing()
		{
			// In any other mode, rows absent from the document are left as they are.
			if (dataTransferMode == "COMPLETE")
			{
				// Perform post procesisng steps needed for a complete import transfer

				// Maker Model
				// The key IDS left in the list represent records that did not exist in the new data set.
				try 
				{
					// Example: the database holds models A and B and the document sends only A.
					// Then B's ID is still in makerModelKeys and B is marked IsActive='N',
					// IsUpdated='N'.
					foreach (int removeID in makerModelKeys.Values)
					{
						sqlInactivateMakerModelCommand.Parameters.AddWithValue("@param1", removeID);
						sqlInactivateMakerModelCommand.ExecuteNonQuery();
						sqlInactivateMakerModelCommand.Parameters.Clear();
					}
				}
				catch (Exception generalException)
				{
					throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_RECORDS], IMPORT_LABEL, generalException.Message), generalException);
				}

				// Maker Model Attribute Value
				// The key IDS left in the list represent records that did not exist in the new data set.
				try 
				{
					// Old values replaced by changed ones land here too. If "COLOUR" changes from
					// "RED" to "BLUE", a new row is created, and the "RED" row remains in the
					// dictionary and is inactivated.
					foreach (int removeID in makerModelAttributeValueKeys.Values)
					{
						sqlInactivateMakerModelAttributeValueCommand.Parameters.AddWithValue("@param1", removeID);
						sqlInactivateMakerModelAttributeValueCommand.ExecuteNonQuery();
						sqlInactivateMakerModelAttributeValueCommand.Parameters.Clear();
					}
				}
				catch (Exception generalException)
				{
					throw new Exception(string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_DEACTIVATE_MAPPED_RECORDS], IMPORT_LABEL, generalException.Message), generalException);
				}
			}
		}



		/// <summary>
		/// This reads the same key-to-ID mapping as preRecordProcessing, on its own connection with
		/// no transaction. The result document's status tells the caller whether the dictionary is
		/// complete.
		/// </summary>
		public static EcommerceStandardsDocuments.ESDocument getMakerModelKeyIDs(out Dictionary<string, int> keyMakerModelIDs)
		{
			EcommerceStandardsDocuments.ESDocument esdResult = new EcommerceStandardsDocuments.ESDocument(ESDServerConstantsStatusCodes.STATUS_ERROR, "Unable to obtain makerModel key Identifiers from the database.");

			// The dictionary is created before any database access, so the out value is never
			// null. On failure it is empty, or it holds the rows read before the error.
			keyMakerModelIDs = new Dictionary<string, int>();

			try 
			{
				SQLiteConnection connection = new SQLiteConnection("Data Source=" + ESDWebServiceSettings.LOCALDBFILEPATH);
				connection.Open();

				try
				{
					SQLiteCommand sqlSelectMakerModelCommand = new SQLiteCommand(SELECT_MAKER_MODEL_SQL, connection);

					SQLiteDataReader sqlData = sqlSelectMakerModelCommand.ExecuteReader();

					// Maker Model
					while (sqlData.Read())
					{
						// Stored the retrieved key values imported in the previous imported.
						if (!sqlData.IsDBNull(0) &&
							!sqlData.IsDBNull(1))
						{
							// Keys are upper-cased as in the import, so callers must upper-case a
							// key before looking it up.
							keyMakerModelIDs[sqlData.GetString(1).ToUpper()] = sqlData.GetInt32(0);
						} 
					}
					sqlData.Close();

					// Success is set only after the reader has been read to the end and closed.
					esdResult.resultStatus = ESDServerConstantsStatusCodes.STATUS_SUCCESS;
					esdResult.message = "";
				}
				catch (Exception importException)
				{
					esdResult.message = string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT], IMPORT_LABEL) + " Error: " + importException.Message;

					ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_IMPORT, IMPORT_LABEL, "", "", "", "Error: " + importException.Message);
				}
				finally
				{
					// The connection is closed whether the read succeeded or not. An error in Open
					// skips this block and goes to the outer catch.
					connection.Close();
				}
			}
			catch (Exception generalException)
			{
				esdResult.message = string.Format(ESDWebServiceConstants.LANG_ESD_DATABASE_MESSAGES[ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_CONNECTION], IMPORT_LABEL) + " Error: " + generalException.Message;

				ESDWebServiceConstants.outputConsoleDatabaseMessage(ESDWebServiceConstants.DB_LOG_MESSAGE_ID_ERROR_CONNECTION, IMPORT_LABEL, "", "", "", "Error: " + generalException.Message);
			}

			return esdResult;
		}
	}
}
