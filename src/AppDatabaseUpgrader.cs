using System;
using System.IO;
using System.Data.SQLite;
using System.Xml;
using System.Xml.Linq;

namespace PartsDBWebservice
{
    public class AppDatabaseUpgrader {
        
        private static readonly String VERSION_UPGRADE_FILENAME = "appdb.xml";

        /// <summary>
        /// Checks if the database needs updating and then carries out updating if necessary
        /// </summary>
        /// <param name="localDatabaseFile"></param>
        /// <returns></returns>
        public static bool runVersionUpgrade( String localDatabaseFile )
        {
            // get current version of the software
            String version          = "";
            bool bHasUpgraded       = false;

            Console.WriteLine( "Connected to database, checking for updates." );
            version = getAppVersion( localDatabaseFile );
            // An empty version means it could not be read (see getAppVersion), and then no upgrade
            // is attempted.
            if( version != "" && checkVersionUpgrade( version ) ) {
                // True is returned only when every pending version was applied.
                bHasUpgraded = deployVersionUpgrade( version, localDatabaseFile );
            }
            else {
                Console.WriteLine( "No updates available for version:" + version );
            }
            return bHasUpgraded;            
        }

        /// <summary>
        /// Checks whether upgrade changes are available for the current version of the software
        /// </summary>
        /// <param name="currentVersion"></param>
        /// <returns></returns>
        public static bool checkVersionUpgrade( String currentVersion )
        {
            bool bHasUpgrade = false;
            bool bFindStartVersion = false;

            try{
                /* check if the xml file with the appdb upgrade definitions exists */
                string sAppDBFilepath = AppDomain.CurrentDomain.BaseDirectory + "\\" + VERSION_UPGRADE_FILENAME;
                // A missing file or any read error counts as no upgrade available; exceptions are
                // swallowed.
                if(File.Exists( sAppDBFilepath )){
                    XmlReader xmlReader = XmlReader.Create( sAppDBFilepath );            
                    xmlReader.MoveToContent();

                    // loop through each element
                    while( xmlReader.Read() ){		        
		                // An upgrade exists when another version element follows the one matching
		                // currentVersion; the first such element is enough, so the scan stops
		                // there.
		                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "version" ){		
			                if( currentVersion == xmlReader.GetAttribute( "number" ) ){
				                bFindStartVersion = true;
			                } 
                            else if( bFindStartVersion ){
				                bHasUpgrade = true;
                                break;
			                }		 
		                }
                        // Duplicates the break above; reading ends at the first later version.
                        if( bHasUpgrade == true){
			                break;
		                }
                    } // eof while loop of xml file

                    xmlReader.Close();
                }
            }
            catch(Exception){
            }    
        
            return bHasUpgrade;
        }                        

        public static bool deployVersionUpgrade( String currentVersion, String dataSourceFilePath )
        {
            bool bHasUpgraded       = false;
            bool bDFRunning         = true;
            bool bHasError          = false;
        
            bool bFindStartVersion  = false;

            // for each of the version that require upgrading, apply the queries which will update the software
            String sourceVersion    = currentVersion;

            // This flag is always true here, so the file check always runs.
            if( bDFRunning ){
                // check if the xml file with the appdb upgrade definitions exists
                string sAppDBpath = AppDomain.CurrentDomain.BaseDirectory + "\\" + VERSION_UPGRADE_FILENAME;
                if(File.Exists(sAppDBpath) ){
                    XmlReader xmlReader = null;
                    try{
                        xmlReader = XmlReader.Create( sAppDBpath );            
                        XElement dbchanges  = null;
                        
                        xmlReader.MoveToContent();

                        // loop through each element
                        while( xmlReader.Read() ){		        
		                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "version" ){		
			                    // Versions are matched by exact string equality on the number
			                    // attribute, so changes are applied only for version elements
			                    // listed after the current one in file order, whatever their
			                    // numbers are.
			                    if( currentVersion == xmlReader.GetAttribute( "number" ) ){			
				                    bFindStartVersion = true;
			                    } 
                                else if( bFindStartVersion ){
				                    sourceVersion = xmlReader.GetAttribute( "number" );
                                    Console.WriteLine( "Updating application database to version: " + sourceVersion );

                                    // move on to the child node, ignore whitespace                               
                                    xmlReader.Read();
                                    // Skips whitespace and text so the reader rests on the first
                                    // child element; if the file ends first, Read returns false
                                    // and the loop stops.
                                    while( xmlReader.NodeType != XmlNodeType.Element ) {
                                        if( !xmlReader.Read() ) break;
                                    }

                                    // check if its the dbchanges node
                                    if( xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "dbchanges" ){                                        
                                        Console.WriteLine( "Updating application database to version: " + sourceVersion );

                                        // ReadFrom consumes the whole dbchanges subtree and leaves
                                        // the reader on the node after its end tag, where the outer
                                        // Read goes on from.
                                        dbchanges = XNode.ReadFrom(xmlReader) as XElement;                                      

                                        // now loop through all the queries that need to be performed in the dbchange xml element
                                        if( deployVersionDatabaseChanges( dbchanges, sourceVersion, dataSourceFilePath ) ){
                                            Console.WriteLine( "Application database updated to version: " + sourceVersion );
                                        }
                                        else{
                                            // deployVersionDatabaseChanges throws rather than
                                            // returning false on failure, so in practice the catch
                                            // below receives the error instead of this branch.
                                            bHasError = true;
                                        }
                                    }

                                    // The outer Read moves on to the next version element, so
                                    // the loop tests every version in turn.
                                }		 
		                    }
                            if( bHasError ) {
                                Console.WriteLine( "Aborted updating application database to version: " + sourceVersion );
                                break;
                            } 
                        } // eof while loop of xml file
                    }
                    catch( Exception ex ){
                        Console.WriteLine( "An error occurred whilst updating the application database\nVersion: " + sourceVersion + " Error: " + ex.Message + " " + ex.InnerException );
                        bHasError = true;
                    }
                    finally{
                        if( xmlReader != null ) xmlReader.Close();
                    }
                    
                    // An exception caught above sets bHasError, so a failed deployment is not
                    // reported as upgraded.
                    if( !bHasError )
                    {
                        bHasUpgraded    = true;                    
                    }
                }
                else{
                    // Without the file, false is returned and nothing is changed.
                    Console.WriteLine( "Unable to find application database update file, ignoring updating. This may cause unpredictable behaviour from the service." );
                }
            }
            
            return bHasUpgraded;
        }

        /// <summary>
        /// Deploys the database changes specified in the xml DOM parsed to this function into the application database
        /// Each database change must be wrapped in a query element
        /// eg /<dbchanges/>
        /// Query statements will be wrapped in a transaction in case a problem arises with one command.
        /// </summary>
        /// <param name="databaseChangesXMLtags"></param>
        /// <param name="version"></param>
        /// <param name="dataSourceFilePath"></param>
        /// <returns></returns>
        private static bool deployVersionDatabaseChanges( XElement databaseChangesXMLtags, String version, String dataSourceFilePath ){
            bool bPerformedUpgrade  = true;
            String errorDescription = "";
            String sqlquery         = "";        
            SQLiteConnection sqlite_conn = null;

            try{
                sqlite_conn = new SQLiteConnection("Data Source="+ dataSourceFilePath );
                sqlite_conn.Open();
                SQLiteCommand sqlite_cmd    = new SQLiteCommand( sqlite_conn );        
                // All queries of one version and the version update share this transaction, so a
                // version is applied completely or not at all; earlier versions already committed
                // stay applied.
                SQLiteTransaction trans     = sqlite_conn.BeginTransaction();
                sqlite_cmd.Transaction      = trans;

                try{                               
                    if( databaseChangesXMLtags.HasElements ) {
                        foreach( XElement el in databaseChangesXMLtags.Elements() ){
                            // Only query children are executed; any other element inside dbchanges
                            // is ignored.
                            if( el.Name == "query" ){
                                sqlquery                    = el.Value;
                                sqlite_cmd.CommandText      = sqlquery;
                                sqlite_cmd.ExecuteNonQuery();
                            }
                        } 
                    }

                    // finally, set the version to the latest
                    sqlquery                     = "UPDATE settings SET Version = @version"; 
                    sqlite_cmd.CommandText       = sqlquery;
                    sqlite_cmd.Parameters.AddWithValue( "@version", version );
                    sqlite_cmd.ExecuteNonQuery();
                        
                    trans.Commit();
                    // The in-memory setting is updated only after the commit, so it never reports
                    // a version whose changes were rolled back.
                    ESDWebServiceSettings.APPDB_VERSION = version;
                }
                catch( Exception ex ){
                    // On any failed query the whole version is undone, and sqlquery keeps the
                    // failing statement for the message below.
                    trans.Rollback();
                    bPerformedUpgrade   = false;
                    errorDescription    = ex.Message;
                }
                finally{
                    sqlite_conn.Close();
                }
            }
            catch( Exception ex ){
                bPerformedUpgrade   = false;
                errorDescription    = ex.Message;
                if( sqlite_conn != null ) sqlite_conn.Close();
            }

            if( !bPerformedUpgrade ){
                // Failure is raised as an exception carrying the last statement tried; callers see
                // a false return never, only true or an exception.
                throw new Exception( "Error occurred when updating application database. \n\nTechnical Error: " + errorDescription + " Query: " + sqlquery );
            }

            return bPerformedUpgrade;
        }

        /// <summary>
        /// Gets the version of the application that accesses the database chosen
        /// </summary>
        /// <param name="localDatabaseFile"></param>
        /// <returns></returns>
        public static String getAppVersion( String localDatabaseFile )
        {
            String sVersion = "";
            // connect to local database first
            Console.WriteLine( "Getting application database version at: " + localDatabaseFile );
            try{
                SQLiteConnection sqlite_conn = new SQLiteConnection("Data Source="+ localDatabaseFile );
                sqlite_conn.Open();
                try{
                    // attempt to get the version from the local database
                    SQLiteCommand sqlite_cmd = new SQLiteCommand(sqlite_conn);
                    // Only the first settings row is read; an empty table leaves the version
                    // empty.
                    sqlite_cmd.CommandText  = "SELECT Version\r\n                        FROM settings \r\n                        LIMIT 1";
                    SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                    if( sqlite_datareader.Read() ){
                        // A NULL Version converts to an empty string, which the caller treats as
                        // unknown.
                        sVersion                        = sqlite_datareader[ "Version" ].ToString();
                    }
                    else{
                        Console.WriteLine( "Unable to find application database version." );
                    }	
                    sqlite_datareader.Close();
                }
                catch( Exception ex ){
                    Console.WriteLine( "Unable to get application database version. Error: " + ex.Message );
                }
                finally{
                    sqlite_conn.Close();
                }
            }   //eof try to connect
            catch( Exception ex ){
                Console.WriteLine( "Unable to connect to and get application database version from database. Error: " + ex.Message );
            }
            // Every failure is logged and turned into an empty string rather than thrown.
            return sVersion;        
        }
    }
}
