using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using System.IO;
using static SQLite.SQLite3;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace DatabaseCore
{
    public class DBManager
    {
        /// <summary>
        /// The one connection every query in the class goes through. CloseDB sets it to null and
        /// StartDB replaces it, so any method called between the two throws NullReferenceException,
        /// which most methods catch and turn into their default result.
        /// </summary>
        protected SQLiteAsyncConnection dbConnection;
        /// <summary>
        /// Folder that holds both the database file and DBError.txt. It must be set before StartDB
        /// or InitDB runs, because Path.Combine throws on a null argument, and StartDB then returns
        /// false.
        /// </summary>
        public string ExportDir { get; set; }

        /// <summary>
        /// Set only by InitDB, and only when a DirectoryNotFoundException reaches its outer catch.
        /// Nothing in this class clears it again.
        /// </summary>
        public string ErrorMsg = string.Empty;
        /// <summary>
        /// File name inside ExportDir that StartDB opens. InitDB assigns it, so a StartDB or
        /// ResetDB called before InitDB opens a path built from the initial value.
        /// </summary>
        private string dbName = string.Empty;
        public string ServerURL = "http://dev.cmtool.example";
        /// <summary>
        /// Copied into the loginUsername column of the rows inserted by the Ancestry, FTDNA and
        /// 23andMe Add methods, so it has to be set before those run.
        /// </summary>
        public string Username = string.Empty;

        // ******************** startup operations *************************************

        /// <summary>
		/// clean out database connection
		/// </summary>
		/// <returns></returns>
		public async Task RefreshDB()
        {
            try
            {
                await ResetDB();
                await dbConnection.ExecuteAsync("PRAGMA writable_schema=ON;");
                // Runs on the connection that was just opened, so this connection has no
                // statements or transaction left over from earlier calls.
                await dbConnection.ExecuteAsync("VACUUM;");
                await ResetDB();
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //do nothing
            }
        }


        /// <summary>
        /// clean out DB connection 
        /// </summary>
        /// <returns></returns>
        public async Task ResetDB()
		{
            // StartDB's bool result is discarded. If the open fails, dbConnection can be left
            // null, and the caller only finds out when the next query fails.
            await CloseDB();
            await StartDB();
        }

        /// <summary>
        /// Gets chromosome as well
        /// </summary>
        /// <param name="company"></param>
        /// <param name="MatchIDs"></param>
        /// <returns></returns>
        public async Task<List<CB_Match>> GetCBMatches(string company, List<string> MatchIDs)
        {
            // Results are built one MatchID at a time, with two queries each: the match row, then
            // its segments. Only "FTDNA" is handled, so any other company gives an empty list. IDs
            // that have no match row are skipped, so the result can be shorter than MatchIDs but
            // keeps their order. Exceptions are not caught here.
            List<CB_Match> matches = new List<CB_Match>();
            foreach (var MatchID in MatchIDs)
            {
                switch (company)
                {
                    case "FTDNA":
                        // The aliases give the result columns the names of the CB_Match
                        // properties, since sqlite-net fills properties by matching column names.
                        // limit 1 keeps only the first row for an Id.
                        List<CB_Match> r = await dbConnection.QueryAsync<CB_Match>("select KitEncrypted as KitID, Name, TotalCM as SharedcM, familyTreeUrl as TreeURL from FTDNA_Matches2 where Id = ? limit 1", MatchID);
                        if (r != null && r.Count > 0)
                        {
                            // Segments are tied to the match through the eKit1/eKit2 pair of the
                            // match row with this Id, not through the Id itself.
                            List<CB_Chromo> c = await dbConnection.QueryAsync<CB_Chromo>("select c.chromosome as Chromosome, c.cm as cM, c.p1 as Start, c.p2 as End, c.snps as SNPs from FTDNA_Chromo2 c join FTDNA_Matches2 m on m.eKit1 = c.eKit1 and m.eKit2 = c.eKit2 where m.Id = ?", MatchID);
                            r[0].Chromo = c;
                            matches.Add(r[0]);

                        }
                        break;
                }
            }
            return matches;
        }


        /// <summary>
		/// Closes the database connection
		/// </summary>
		/// <returns></returns>
		public async Task CloseDB()
        {
			// Does nothing when there is no connection. Close errors are ignored, and the finally
			// block always clears the field, so the next StartDB builds a fresh connection.
			if (dbConnection != null)
			{
				try
				{
					await dbConnection.CloseAsync();
				}
				catch
				{
					// er, don't care
				}
				finally
				{
					dbConnection = null;
				}
			}
		}

		/// <summary>
		/// Starts the database connection, returns if connection is ready
		/// </summary>
		/// <returns></returns>
		public async Task<bool> StartDB()
		{
			// Any exception other than cancellation, such as a null ExportDir or a file that
			// cannot be opened, makes this return false. dbConnection may already be assigned when
			// the failure comes from the busy-timeout call.
			try
			{
                var dbPath = Path.Combine(ExportDir, dbName).Replace("file://",string.Empty);

                    // ReadWrite with Create makes a missing file on open. FullMutex serialises use
                    // of the native connection across threads. The final true makes sqlite-net
                    // store DateTime values as ticks.
                    dbConnection = new SQLiteAsyncConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                    if (dbConnection == null) return false;
					// Waits up to two minutes for a lock held by another connection before a
					// statement fails as busy. The DBAncestry instance opened by InitDB is one
					// such other connection on the same file.
					await dbConnection.SetBusyTimeoutAsync(new TimeSpan(0, 2, 0));
					dbConnection.TimeExecution = false;
					
				
				return true;
			}
			catch(System.OperationCanceledException)
			{
				throw;
			}
			catch(Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Create the tables and indicies for the database and initializes the data
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="init"></param>
        /// <returns></returns>
        public async Task<bool> InitDB(string dbName, bool init = false)
        {
            // The name is stored before ResetDB, so the StartDB inside it opens this file. With
            // init false, the method only reopens the connection and returns true, even if the
            // open failed.
            this.dbName = dbName;
            
            try
            {
                // On init, the old error log is removed so DBError.txt holds only this run's
                // failures. Delete errors other than cancellation are ignored.
                if (init)
                {
                    try
                    {
                        File.Delete(Path.Combine(ExportDir, "DBError.txt"));
                    }
                    catch (System.OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        //do nothing
                    }
                }


                await ResetDB();

                // DNA Kits
                if (init)
				{
					try
					{
                        // Each source's tables sit in their own try. A failure is logged and skips
                        // the rest of that section only, and later sections still run. sqlite-net
                        // creates indexes with "if not exists", so running this again leaves
                        // existing indexes unchanged.
                        await dbConnection.CreateTableAsync<DNA_Login>();
                        // A unique index: if existing rows already hold the same company and
                        // username twice, creating it fails, and the remaining kit tables in this
                        // section are skipped.
                        await dbConnection.CreateIndexAsync("IDX_DNA_Login", "DNA_Login", new string[] { "company", "username" }, true);

						await dbConnection.CreateTableAsync<DNA_Kits>();
						await dbConnection.CreateIndexAsync("IDX_DNA_Kits", "DNA_Kits", new string[] { "company", "guid" }, true);

                        await dbConnection.CreateTableAsync<DNA_Process>();
                        await dbConnection.CreateIndexAsync("IDX_DNA_Process", "DNA_Process", new string[] { "dk_id", "start_time" }, false);

                        await dbConnection.CreateTableAsync<Settings>();
                        // Unique on key, which is what lets the "replace into Settings" further
                        // down overwrite the DGVer row instead of adding a second one.
                        await dbConnection.CreateIndexAsync("IDX_Settings", "Settings", new string[] { "key" }, true);

                        await dbConnection.CreateTableAsync<DNA_Tag>();
                        // The index is dropped first because "create if not exists" would keep an
                        // existing index of this name with other columns. The DROP fails when no
                        // such index exists, and that failure is ignored.
                        try
						{
							await dbConnection.ExecuteAsync("DROP INDEX IDX_DNA_Tag");
						}
						catch(System.OperationCanceledException)
						{
							throw;
						}
						catch
						{

						}
						await dbConnection.CreateIndexAsync("IDX_DNA_Tag", "DNA_Tag", new string[] { "company", "matchguid", "testguid", "name" }, false);
					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch(Exception ex)
					{
						// Opened in append mode, so each section that fails adds its own line,
						// with message and stack trace, to the same log.
						using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
							sw.WriteLine("Error initializing database (kits) — " + ex.Message + " / " + ex.StackTrace);
						}
					}
				}

				// Define Genealogy
				if (init)
				{
					try
					{
						await dbConnection.CreateTableAsync<DGIndividual>();
						await dbConnection.CreateIndexAsync("IDX_DGIndividualTM", "DGIndividual", new string[] { "treeid", "matchid" }, false);
						await dbConnection.CreateIndexAsync("IDX_DGIndividualSM", "DGIndividual", new string[] { "source", "matchid" }, false);

						await dbConnection.CreateTableAsync<DGTree>();
						await dbConnection.CreateIndexAsync("IDX_DGTreeID", "DGTree", new string[] { "Id" }, false);
						await dbConnection.CreateIndexAsync("IDX_DGTreeSource", "DGTree", new string[] { "source" }, false);

					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
						using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
                            sw.WriteLine("Error initializing database (DG) — " + ex.Message + " / " + ex.StackTrace);
                        }
					}
				}

				// Ancestry
				if (init)
				{
					// This section uses a second manager object with its own connection on the
					// same file. It has no try of its own, so an exception here reaches the outer
					// catch, which logs it, returns false and skips every later section.
					DBAncestry dba = new DBAncestry();
					// ExportDir and dbName are copied over so the second object opens the file
					// this one just opened.
					dba.ExportDir = ExportDir;	dba.dbName = this.dbName;	await dba.StartDB();
					await dba.AncestryCreateDB();
					if (init)
					{
						await dba.AncestryInitDB();
					}
				}

				// FTDNA
				if (init)
				{
					try
					{
						// Two sets of FTDNA tables are created: one keyed by resultId and one
						// keyed by eKit (the tables ending in 2). Most of the read queries below
						// use the eKit tables.
						await dbConnection.CreateTableAsync<FTDNA_Kit>();

						await dbConnection.CreateTableAsync<FTDNA_Matches>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Matches", "FTDNA_Matches", new string[] { "resultId1" }, false);

						await dbConnection.CreateTableAsync<FTDNA_Chromo>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Chromo1", "FTDNA_Chromo", new string[] { "resultId1" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Chromo2", "FTDNA_Chromo", new string[] { "resultId2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ChromoB", "FTDNA_Chromo", new string[] { "resultId1", "resultId2" }, false);

						await dbConnection.CreateTableAsync<FTDNA_ICW>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RR", "FTDNA_ICW", new string[] { "resultId1", "resultId2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RI", "FTDNA_ICW", new string[] { "resultId1", "icw_resultId2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RRI", "FTDNA_ICW", new string[] { "resultId1", "resultId2", "icw_resultId2" }, false);

						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW1", "FTDNA_ICW", new string[] { "resultId1" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW2", "FTDNA_ICW", new string[] { "resultId2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW3", "FTDNA_ICW", new string[] { "icw_resultId2" }, false);

						//******************************* new icw stuff
						await dbConnection.CreateTableAsync<FTDNA_Matches2>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Matches2", "FTDNA_Matches2", new string[] { "eKit1" }, false);

						await dbConnection.CreateTableAsync<FTDNA_Chromo2>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Chromo12", "FTDNA_Chromo2", new string[] { "eKit1" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Chromo22", "FTDNA_Chromo2", new string[] { "eKit2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ChromoB2", "FTDNA_Chromo2", new string[] { "eKit1", "eKit2" }, false);

						await dbConnection.CreateTableAsync<FTDNA_ICW2>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RR2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch1" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RI2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch2" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW_RRI2", "FTDNA_ICW2", new string[] { "eKitKit", "eKitMatch1", "eKitMatch2" }, false);

						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW12", "FTDNA_ICW2", new string[] { "eKitKit" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW22", "FTDNA_ICW2", new string[] { "eKitMatch1" }, false);
						await dbConnection.CreateIndexAsync("IDX_FTDNA_ICW32", "FTDNA_ICW2", new string[] { "eKitMatch2" }, false);

						await dbConnection.CreateTableAsync<FTDNA_Tree>();
						await dbConnection.CreateIndexAsync("IDX_FTDNA_Tree", "FTDNA_Tree", new string[] { "personKitNum" }, false);
					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch(Exception ex)
					{
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
                            sw.WriteLine("Error initializing database (FTDNA) — " + ex.Message + " / " + ex.StackTrace);
                        }
					}
				}

				// 23andMe
				if (init)
				{
					try
					{
						await dbConnection.CreateTableAsync<MeAnd23W_Kit>();

						await dbConnection.CreateTableAsync<MeAnd23W_Relatives>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_Relatives", "MeAnd23W_Relatives", new string[] { "psid" }, false);

						await dbConnection.CreateTableAsync<MeAnd23W_Matches>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_Matches", "MeAnd23W_Matches", new string[] { "psid" }, false);

						await dbConnection.CreateTableAsync<MeAnd23W_FIANew>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_FIANews", "MeAnd23W_FIANew", new string[] { "shareId", "shareId1" }, false);
						
						await dbConnection.CreateTableAsync<MeAnd23W_Profiles>();


						await dbConnection.CreateTableAsync<MeAnd23W_Shares>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_Shares", "MeAnd23W_Shares", new string[] { "psid", "guid" }, false);

						await dbConnection.CreateTableAsync<MeAnd23W_Haplo>();

						await dbConnection.CreateTableAsync<MeAnd23W_ICW>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_ICW1", "MeAnd23W_ICW", new string[] { "id1", "id2" }, false);
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_ICW2", "MeAnd23W_ICW", new string[] { "id2", "id1" }, false);

						await dbConnection.CreateTableAsync<MeAnd23W_Triag>();
						await dbConnection.CreateIndexAsync("IDX_MeAnd23W_Triag", "MeAnd23W_Triag", new string[] { "psid", "id1", "id2" }, false);
                        if (init)
						{
							// Haplogroup columns that hold the text 'True' or 'False' are set to
							// null. Both columns are cleared even when only one of them held such
							// a value.
							await dbConnection.ExecuteAsync("update MeAnd23W_Relatives set MaternalHaplogroup=null, PaternalHaplogroup=null where MaternalHaplogroup='True' or MaternalHaplogroup='False' or PaternalHaplogroup='True' or PaternalHaplogroup='False'");
                        }
                        try
						{
							List<Settings> r = await dbConnection.QueryAsync<Settings>("select * from Settings where key='DGVer'");
							
							if(r.Count == 0 || r[0].val.CompareTo("3.1.3.4") <= 0 )
							{
								//reset the poisoned FIA from May 2020, since 23andme error
								await dbConnection.ExecuteAsync("delete from MeAnd23W_FIANew where substr(created_date,7,4)='2020' and substr(created_date,1,2) = '05' and substr(created_date,4,1)>= '1'");
								// Writing the new version means the next init skips the cleanup.
								// The unique Settings index makes this a replacement of the single
								// DGVer row.
								await dbConnection.ExecuteAsync("replace into Settings (key, val) values ('DGVer','3.1.3.7')");
							}
						}
						catch(System.OperationCanceledException)
						{
							throw;
						}
						catch(Exception ex)
						{
							// A nested catch, so a failure in the version step is logged with its
							// inner exception without reaching the section's own catch.
							using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
							{
								sw.WriteLine("Error initializing database (23andMe) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
							}
						}
					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
                            sw.WriteLine("Error initializing database (23andMe) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                        }
					}
				}

				// GEDmatch
				if (init)
				{
					try
					{

						await dbConnection.CreateTableAsync<GM_Match>();
						// Named "GM_MATCH" although the table type is GM_Match. SQLite table names
						// are not case sensitive, so both refer to the same table.
						await dbConnection.CreateIndexAsync("IDX_GM_MATCHKITa", "GM_MATCH", new string[] { "kita", "kitb" }, false);
						await dbConnection.CreateIndexAsync("IDX_GM_MATCHKITb", "GM_MATCH", new string[] { "kitb", "kita" }, false);
						await dbConnection.CreateIndexAsync("IDX_GM_MATCHKITs", "GM_MATCH", new string[] { "kita", "shared", "kitb" }, false);


						await dbConnection.CreateTableAsync<GM_Segment>();
						await dbConnection.CreateIndexAsync("IDX_GM_Segmenta", "GM_Segment", new string[] { "kita", "kitb" }, false);
						await dbConnection.CreateIndexAsync("IDX_GM_Segmentb", "GM_Segment", new string[] { "kitb", "kita" }, false);

						await dbConnection.CreateTableAsync<GM_ICW>();
						await dbConnection.CreateIndexAsync("IDX_GM_ICWa", "GM_ICW", new string[] { "kita", "kitb" }, false);
						await dbConnection.CreateIndexAsync("IDX_GM_ICWb", "GM_ICW", new string[] { "kitb", "kita" }, false);

						await dbConnection.CreateTableAsync<GM_Kit>();
						await dbConnection.CreateIndexAsync("IDX_GM_KIT", "GM_Kit", new string[] { "kit_num" }, false);
						await dbConnection.CreateTableAsync<GM_Triag>();

                        if (init)
                        {
                            // Removes every space from kita values that contain one, so exact kit
                            // lookups such as GMClearChromosome's "kita=?" find these rows.
                            await dbConnection.ExecuteAsync("update gm_segment set kita = replace(kita, ' ', '') where kita like '% %'");
                            // Company rows named Genesis are folded into GEDmatch.
                            await dbConnection.ExecuteAsync("update dna_kits set company='GEDmatch' where company='Genesis'");
                        }
                    }
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch(Exception ex)
					{
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
                            sw.WriteLine("Error initializing database (GEDmatch) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                        }
					}
				}

				// MyHeritage
				if (init)
				{
					try
					{
						await dbConnection.CreateTableAsync<MH_Match>();
						// Unique on guid, so a second insert with the same guid fails. AddMH_Match
						// looks the guid up first and updates instead.
						await dbConnection.CreateIndexAsync("IDX_MH_MATCH", "MH_Match", new string[] { "guid" }, true);

						await dbConnection.CreateTableAsync<MH_Chromo>();
						// Unique on guid, chromosome and start, the same key that AddMH_Chromo
						// checks before inserting.
						await dbConnection.CreateIndexAsync("IDX_MH_Chromo", "MH_Chromo", new string[] { "guid", "chromosome","start" }, true);

						await dbConnection.CreateTableAsync<MH_ICW>();
						await dbConnection.CreateIndexAsync("IDX_MH_ICW1", "MH_ICW", new string[] { "id1", "id2" }, true);
						await dbConnection.CreateIndexAsync("IDX_MH_ICW2", "MH_ICW", new string[] { "id2", "id1" }, true);


						await dbConnection.CreateTableAsync<MH_Tree>();
						await dbConnection.CreateIndexAsync("IDX_MH_Tree", "MH_Tree", new string[] { "treeurl" }, true);

						await dbConnection.CreateTableAsync<MH_Ancestors>();
						await dbConnection.CreateIndexAsync("IDX_MH_Ancestors", "MH_Ancestors", new string[] { "treeid" }, false);
						await dbConnection.CreateIndexAsync("IDX_MH_Ancestors2", "MH_Ancestors", new string[] { "matchid" }, false);

						await dbConnection.CreateTableAsync<MH_Triangulate>();
						await dbConnection.CreateIndexAsync("IDX_MH_Triangulate", "MH_Triangulate", new string[] { "kitid" }, false);

                        //------ add in testid and matchid columns ------
                        if (init)
                        {
                            // Fills testid and matchid from fixed 38-character slices of guid,
                            // starting at characters 10 and 49. Only rows where either column is
                            // still null are touched, so running this again changes nothing.
                            await dbConnection.ExecuteAsync("update mh_match set testid = substr(guid,10,38), matchid = substr(guid,49,38) where testid is null or matchid is null");
                            await dbConnection.ExecuteAsync("update mh_chromo set guid1 = substr(guid,10,38), guid2 = substr(guid,49,38) where guid1 is null or guid2 is null");
                            // The not like 'D-%' test makes the prefix step idempotent. A kitid
                            // that already starts with D- is not prefixed a second time.
                            await dbConnection.ExecuteAsync("update MH_Triangulate set kitid = 'D-' || kitid where kitid not like 'D-%'");
                        }
                    }
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
                            sw.WriteLine("Error initializing database (MyHeritage) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                        }
					}
				}


				// Schedules
				if (init)
				{
					try
					{
						await dbConnection.CreateTableAsync<DNA_Schedule>();
					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
						using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
							sw.WriteLine("Error initializing database (DNA_Schedule) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
						}
					}
				}

				// Gather History
				if (init)
				{
					try
					{
						await dbConnection.CreateTableAsync<Gather_History>();
					}
					catch (System.OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
						using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "DBError.txt"), true))
						{
							sw.WriteLine("Error initializing database (Gather_History) — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
						}
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
                // Reached, for example, when ExportDir does not exist and a section's catch tries
                // to write DBError.txt there. The writer's exception escapes that catch and lands
                // here.
                ErrorMsg = "Directory not found";
                return false;
			}
			catch (System.OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
                // Covers failures outside the per-section tries, such as those from the DBAncestry
                // section. It logs the error and returns false.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir,"DBError.txt"), true))
				{
					sw.WriteLine("Error initializing database — " + ex.Message + " / " + ex.StackTrace);
				}  

                return false;
			}

			// Returns true even when some sections logged errors, so only DBError.txt shows
			// partial failures.
			return true;
		}

        /// <summary>
        /// Counts each surname across all Ancestry match trees. Files is the number of distinct
        /// matches and People the number of rows. Surnames that occur only once are dropped, and
        /// the list is ordered by Files descending, then name descending, then People.
        /// </summary>
        public async Task<List<GWDSurname>> LoadSurname(string guid = "", decimal minCm = 0, decimal maxCm = 9000)
        {
            try
            {
                string query = "select surname as LastName, count(distinct matchid) as Files, count(*) as People from Ancestry_matchTrees\n" +
                        "where surname is not null\n" +
                        "group by surname\n" +
                        "having count(*) > 1\n" +
                        "order by 2 desc, 1 desc, 3";
                List<GWDSurname> r = await dbConnection.QueryAsync<GWDSurname>(query);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<GWDSurname>();
            }
        }

        /// <summary>
        /// Returns distinct people with a given surname. ifnull turns every null into '', Sex is
        /// always 'U', and identical people from different trees collapse into one row.
        /// </summary>
        public async Task<List<GWDPerson>> LoadSurnamePeople(string surname)
        {
            try
            {
                string query = "select distinct ifnull(surname,'') as LastName, ifnull(given,'') as FirstName, ifnull(birthdate,'') as BirthDate, ifnull(deathdate,'') as DeathDate, ifnull(birthplace,'') as BirthLocation , ifnull(deathplace,'') as DeathLocation , 'U' as Sex from Ancestry_matchTrees";
                query += " where surname = ?";
                List<GWDPerson> r = await dbConnection.QueryAsync<GWDPerson>(query, surname);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<GWDPerson>();
            }
        }

        /// <summary>
        /// Loads up all DNA_Kits to compare
        /// </summary>
        /// <returns></returns>
        public async Task<List<DNA_Kits>> GetKits()
        {
            try
            {
                // A UNION of Ancestry profiles, with company fixed to 'Ancestry' and id2/id3 null,
                // and DNA_Kits rows from the listed companies. Those are compared after upper() so
                // any casing matches. The order by applies to the combined result, and UNION
                // removes identical rows.
                string query = "select Id, 'Ancestry' as company, guid, name, null as id2, null as id3, '1/1/2018' as created_date from Ancestry_Profiles " +
                                    "union " +
                                    "select Id, Company, guid, name, id2, id3, '/1/1/2018' as created_date from DNA_Kits where upper(Company) in ( 'FTDNA', '23ANDME', 'GENESIS','GEDMATCH', 'MYHERITAGE') order by Company, name";

                List<DNA_Kits> r = await dbConnection.QueryAsync<DNA_Kits>(query);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<DNA_Kits>();
            }
        }

        /// <summary>
        /// Builds a per-company match query for the kit guid. Company values outside the cases
        /// leave the query empty. Only the "Ancestry" case uses surname, and none of the cases use
        /// minCm or maxCm.
        /// </summary>
        public async Task<List<CL_Match>> GetCLMatch(string guid, string company, decimal minCm, decimal maxCm, string surname)
        {
            try
            {
                string query = string.Empty;
                // By default guid is the only argument. The surname branch replaces this array
                // with one that puts the surnames first.
                object[] args = new object[] { guid };
                switch (company)
                {
                    case "Ancestry":
						if (surname.Length > 0)
						{
							// The surname text is lowercased and then parsed as a list of quoted
							// values. For example, "'Smith', 'Jones'" gives ["smith","jones"] and
							// an "in (?,?)" clause. Badly formed text throws FormatException, and
							// the catch below turns it into an empty list.
							List<string> surnames = ParseSqlStringList(surname.ToLowerInvariant());
							// distinct is needed because a match with several tree people of the
							// listed surnames joins to several tree rows. One "?" is generated for
							// each parsed surname.
							query = "select distinct matchGuid as MatchID, note as Notes, matchTestDisplayName as Name, sharedCentimorgans as SharedCM, matchTreeId as TreeURL, 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL, matchTreeIsPrivate as TreePrivate from ancestry_matchgroups mg inner join Ancestry_matchTrees t on mg.matchguid=t.matchid and lower(surname) in (" + string.Join(",", surnames.Select(s => "?")) + ") where testguid=?";
							// The argument order follows the placeholders: the in-list comes
							// before "testguid=?", so the surnames come first and guid last.
							args = surnames.Cast<object>().Concat(new object[] { guid }).ToArray();
						}
						else
						{
							query = "select matchGuid as MatchID, note as Notes, matchTestDisplayName as Name, sharedCentimorgans as SharedCM, matchTreeId as TreeURL, 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL, matchTreeIsPrivate as TreePrivate from ancestry_matchgroups mg where testguid=?";
						}
						break;
                    case "FTDNA":
                        query = "select eKit2 as MatchID, name as Name, totalCM as SharedCM, familyTreeUrl as TreeURL, null as MatchURL from FTDNA_Matches2 where ekit1 = ?";
                        break;
                    case "23andMe":
                        // dnashared text is cast to a number and multiplied by 7440. SQLite's cast
                        // reads the leading number and ignores the rest, so '1.25 %' gives 9300. A
                        // null falls back to '0 % ', which gives 0.
                        query = "select ehid as MatchID, name as Name, cast(ifnull(dnashared, '0 % ') as float) * 7440 as SharedCM, null as TreeURL, null as MatchURL from MeAnd23W_Relatives where psid = ?";
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        // GEDmatch and Genesis share the GM tables. The inner join drops matches
                        // that have no GM_Kit row, and a null wtnameid makes TreeURL null because
                        // || with null yields null.
                        query = "select kitb as MatchID, name as Name, shared as SharedCM, 'https://www.wikitree.com/treeewidget/' || wtnameid || '/89' as TreeURL, null as MatchURL from GM_Match m inner join GM_Kit k on k.kit_num=m.kitb where kita = ?";
                        break;
                    case "MyHeritage":
                        query = "select matchid as MatchID, name as Name, totalCM as SharedCM, tree_url as TreeURL, person_url as MatchURL from MH_Match where testid = ?";
                        break;
                }
                List<CL_Match> r = await dbConnection.QueryAsync<CL_Match>(query, args);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CL_Match>();
            }
        }

        /// <summary>
        /// Parses a list of quoted values separated by commas or spaces. For example, `'a''b', "c"`
        /// gives ["a'b","c"]. Text only of commas and spaces gives an empty list; the resulting "in
        /// ()" is accepted by SQLite and matches nothing.
        /// </summary>
        private static List<string> ParseSqlStringList(string list)
        {
            List<string> values = new List<string>();
            int i = 0;
            while (i < list.Length)
            {
                char c = list[i];
                // c remembers the opening quote, so only that same character can close the value,
                // and the other quote type is kept as text. For example, `'a"b'` gives a"b.
                if (c == '\'' || c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < list.Length)
                    {
                        if (list[i] == c)
                        {
                            // A doubled closing quote stands for one literal quote and does not
                            // end the value.
                            if (i + 1 < list.Length && list[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            break;
                        }
                        sb.Append(list[i]);
                        i++;
                    }
                    // Reaching the end without a closing quote is rejected. So is any unquoted
                    // character (checked below), for example `'a'b`, where b follows the closing
                    // quote.
                    if (i >= list.Length) throw new FormatException();
                    values.Add(sb.ToString());
                    i++;
                }
                else if (c == ',' || char.IsWhiteSpace(c)) i++;
                else throw new FormatException();
            }
            return values;
        }

        public async Task<List<CL_Ancestor>> GetCLAncestor(string guid, string company, decimal minCm, decimal maxCm, string surname)
        {
            try
            {
                // The cM bounds are inclusive below and exclusive above. They are formatted with
                // the invariant culture so the decimal point is always '.'; for example, 12.5
                // becomes "12.5" even where the current culture writes "12,5". 23andMe has no case
                // here.
                string query = string.Empty;
                switch (company)
                {
                    case "Ancestry":
                        // For a missing surname, the tree's own person (relid 1) takes the match's
                        // display name and anyone else becomes 'Unknown'. A missing given name
                        // becomes a single space.
                        query = "select t.matchid as MatchID, " +
                                        "case when t.surname is null and relid=1 then matchTestDisplayName when t.surname is null then 'Unknown' else t.surname end as Surname, " +
                                        "ifnull(t.given, ' ') as Given, " +
                                        "birthdate as BirthDate, deathdate as DeathDate, birthplace as BirthPlace, deathplace as DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId, relid as RelId from Ancestry_matchTrees t " +
                                        "join ancestry_matchgroups m on m.matchGuid = t.matchid where m.testguid=? and sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and sharedCentimorgans < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "FTDNA":
                        // Individuals with a null or blank surname are left out, because
                        // ifnull(surname,' ') > ' ' is false for both.
                        query = "select t.matchid as MatchID, surname as Surname, ifnull(given, ' ') as Given, BirthDate, DeathDate, BirthPlace, DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId" +
                                        " from DGIndividual i inner join dgtree t on i.treeid=t.id inner join FTDNA_Matches2 m on m.ekit2 = t.matchid where ifnull(surname, ' ') > ' ' and m.ekit1=? and totalCMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and totalCMf < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        // Links a GEDmatch match to WikiTree trees through GM_Kit.WTNameID.
                        // distinct collapses repeats produced by the joins.
                        query = "select distinct m.kitb as MatchID, ifnull(surname, '') as Surname, ifnull(given, ' ') as Given, BirthDate, DeathDate, BirthPlace, DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId\n" +
                                        "                            from gm_match m\n" +
                                        "                            inner join gm_kit k on k.kit_num=m.kitb\n" +
                                        "                            inner join dgtree t on t.source='WikiTree' and t.treeid=k.WTNameID\n" +
                                        "                            inner join DGIndividual i on t.id = i.treeid\n" +
                                        "                            where m.kita=? and shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and shared < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "MyHeritage":
                        // The "MyHeritage" case has no cM filter and no relid column, so minCm and
                        // maxCm do not affect it.
                        query = "select m.matchid as MatchID, a.surname as Surname, ifnull(a.given, ' ') as Given, birthdate as BirthDate, deathdate as DeathDate, birthplace as BirthPlace, deathplace as DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId " +
                                        " from MH_Match m join MH_Tree t on t.treeurl = m.tree_url join MH_Ancestors a on a.treeid=t.id where m.testid = ?";
                        break;
                }
                // guid is bound to the single "?" in every branch.
                List<CL_Ancestor> r = await dbConnection.QueryAsync<CL_Ancestor>(query, guid);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CL_Ancestor>();
            }
        }

        /// <summary>
        /// Lists in-common-with pairs among one kit's matches. Both sides of a pair must be within
        /// minCm to maxCm, with both ends inclusive. Branches that use ?1 bind the single guid
        /// argument more than once.
        /// </summary>
        public async Task<List<CL_ICW>> GetCLICW(string guid, decimal minCm, decimal maxCm, string company = "Ancestry")
        {
            try
            {
                string query = string.Empty;
                switch (company)
                {
                    case "Ancestry":
                        // The inner UNION adds the reversed form of each stored pair unless that
                        // reverse is already stored. For example, storing only (A,B) yields (A,B)
                        // and (B,A), and storing both yields each once.
                        query = "select distinct matchid as MatchID, icwid as ICWID\n" +
                                        "                                            from ancestry_matchgroups mgm\n" +
                                        "                                            INNER\n" +
                                        "                                            join (select a1.matchid, a1.icwid\n" +
                                        "                                      from Ancestry_ICW a1\n" +
                                        "                                            union\n" +
                                        "                                            select a2.icwid, a2.matchid\n" +
                                        "                                            from Ancestry_ICW a2\n" +
                                        "                                            left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid\n" +
                                        "                                            where a3.matchid is null) icw on mgm.matchguid = icw.matchid\n" +
                                        "                                            INNER join ancestry_matchgroups mgi on mgi.matchguid = icw.icwid  and mgi.testguid = mgm.testguid and mgi.sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mgi.sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        // ?1 reuses the bound guid, so the test guid filters the first match.
                        query += " where mgm.testguid = ?1 and mgm.sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mgm.sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "FTDNA":
                        query = "select distinct m1.ekit2 as MatchID, m2.eKit2 as ICWID from FTDNA_ICW2 i\n" +
                                        "                                               join FTDNA_Matches2 m1 on m1.ekit2 = i.eKitMatch1\n" +
                                        "                                               join FTDNA_Matches2 m2 on m2.ekit2 = i.eKitMatch2\n" +
                                        "                                               where i.ekitkit = ?1 and m1.totalcMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and m1.totalcMf <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " and m2.totalcMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and m2.totalcMf <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        // The inner query keeps GM_ICW pairs whose first kit is an in-range match
                        // of this kit. The outer join then requires the second kit to be an
                        // in-range match of the same kit.
                        query = "select distinct i.kita as MatchID, i.kitb as ICWID\n" +
                                        "                                            from (select distinct i.kita, i.kitb from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita\n" +
                                        "                                                and ma.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and ma.shared <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " where ma.kita = ?1) i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita=?1 and mb.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mb.shared <=" + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "23andMe":
                        // The 23andMe pairs are limited to relatives of the same profile and have
                        // no cM filter.
                        query = "select distinct i.id1 as MatchID, i.id2 as ICWID\n" +
                                        "                                        from MeAnd23W_Relatives m1" +
                                        "                                        inner join MeAnd23W_Relatives m2 on m1.psid=m2.psid and m1.ehid <> m2.ehid\n" +
                                        "                                        inner join MeAnd23W_ICW i on i.id1=m1.ehid and i.id2=m2.ehid\n" +
                                        "                                        where m1.psid=?1";
                        break;
                    case "MyHeritage":
                        // cast(... as decimal) gives the text totalcM numeric affinity, so the
                        // range compares numbers rather than text.
                        query = "select distinct id1 as MatchID,\n" +
                                        "                                               id2 as ICWID\n" +
                                        "                                               from MH_ICW i\n" +
                                        "                                               join MH_Match m1 on m1.matchid = i.id1\n" +
                                        "                                               join MH_Match m2 on m2.matchid = i.id2\n" +
                                        "                                               where m1.testid = ?1 and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                        "   and m2.testid = ?1 and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                List<CL_ICW> r = await dbConnection.QueryAsync<CL_ICW>(query, guid);
                List<CL_ICW> toAdd = new List<CL_ICW>();
                // MyHeritage pairs can be stored in one direction only, so each pair whose reverse
                // is missing from the result gets a reversed copy. For example, a result of
                // [(A,B)] adds (B,A). The check scans the whole result for each row.
                if (company == "MyHeritage")
                {
                    foreach (CL_ICW i in r)
                    {
                        if (r.Where(x => x.ICWID == i.MatchID && x.MatchID == i.ICWID).Count() == 0)
                            toAdd.Add(new CL_ICW() { MatchID = i.ICWID, ICWID = i.MatchID });
                    }
                }
                // Union merges the added reversed pairs into the result, judging duplicates by
                // CL_ICW's own equality.
                return r.Union(toAdd).ToList();
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CL_ICW>();
            }
        }

        /// <summary>
        /// Loads up all DNA_Kits to compare
        /// </summary>
        /// <returns></returns>
        public async Task<List<DNA_Kits>> GetCMAKits()
        {
            try
            {
                // Only kits with a non-empty guid are returned, and company is compared in upper
                // case.
                string query = "select Id, Company, guid, name, id2, id3, '1/1/2018' as created_date from DNA_Kits where upper(Company) in ('GENESIS','GEDMATCH','FTDNA','23ANDME', 'MYHERITAGE') and ifnull(guid,'') <> '' order by Company, name";

                List<DNA_Kits> r = await dbConnection.QueryAsync<DNA_Kits>(query);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<DNA_Kits>();
            }
        }

        /// <summary>
        /// Same per-company match lists as GetCLMatch, without the surname filter or the "Ancestry"
        /// case.
        /// </summary>
        public async Task<List<CMA_Match>> GetCMAMatch(string guid, string company)
        {
            try
            {
                string query = string.Empty;
                switch (company)
                {

                    case "FTDNA":
                        query = "select eKit2 as MatchID, name as Name, totalCM as SharedCM, familyTreeUrl as TreeURL, null as MatchURL from FTDNA_Matches2 where eKit1 = ?";
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        query = "select kitb as MatchID, name as Name, shared as SharedCM, 'https://www.wikitree.com/treeewidget/' + wtnameid + '/89', null as MatchURL from GM_Match m inner join GM_Kit k on k.kit_num = m.kitb where kita = ?";
                        break;
                    case "23andMe":
                        query = "select ehid as MatchID, name as Name, cast(ifnull(dnashared, '0 % ') as float) * 7440 as SharedCM, null as TreeURL, null as MatchURL from MeAnd23W_Relatives where psid = ?";
                        break;
                    case "MyHeritage":
                        query = "select matchid as MatchID, name as Name, totalCM as SharedCM, tree_url as TreeURL, person_url as MatchURL from MH_Match where testid = ?";
                        break;
                }
                List<CMA_Match> r = await dbConnection.QueryAsync<CMA_Match>(query, guid);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CMA_Match>();
            }
        }

        /// <summary>
        /// Same pair rules as GetCLICW, except that the "FTDNA" case returns the stored
        /// eKitMatch1/eKitMatch2 values directly and casts totalcM to compare numbers.
        /// </summary>
        public async Task<List<CMA_ICW>> GetCMAICW(string guid, decimal minCm, decimal maxCm, string company = "Ancestry")
        {
            try
            {
                string query = string.Empty;
                switch (company)
                {
                    case "FTDNA":
                        query = "select distinct i.eKitMatch1 as MatchID,\n" +
                                        "                                               i.eKitMatch2 as ICWID\n" +
                                        "                                               from FTDNA_ICW2 i\n" +
                                        "                                               join FTDNA_Matches2 m1 on m1.eKit2 = i.eKitMatch1\n" +
                                        "                                               join FTDNA_Matches2 m2 on m2.eKit2 = i.eKitMatch2\n" +
                                        "                                               where i.eKitKit = ?1 and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        query = "select distinct i.kita as MatchID, i.kitb as ICWID\n" +
                                        "                                            from (select distinct i.kita, i.kitb from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita\n" +
                                        "                                                and ma.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and ma.shared <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " where ma.kita = ?1) i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita=?1 and mb.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mb.shared <=" + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "23andMe":
                        query = "select distinct i.id1 as MatchID, i.id2 as ICWID\n" +
                                        "                                        from MeAnd23W_Relatives m1" +
                                        "                                        inner\n" +
                                        "                                        join MeAnd23W_Relatives m2 on m1.psid = m2.psid and m1.ehid<> m2.ehid\n" +
                                        "                                        inner join MeAnd23W_ICW i on i.id1 = m1.ehid and i.id2 = m2.ehid\n" +
                                        "                                        where m1.psid = ?1";
                        break;
                    case "MyHeritage":
                        query = "select distinct id1 as MatchID,\n" +
                                        "                                               id2 as ICWID\n" +
                                        "                                               from MH_ICW i\n" +
                                        "                                               join MH_Match m1 on m1.matchid = i.id1\n" +
                                        "                                               join MH_Match m2 on m2.matchid = i.id2\n" +
                                        "                                               where m1.testid = ?1 and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                        "   and m2.testid = ?1 and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                List<CMA_ICW> r = await dbConnection.QueryAsync<CMA_ICW>(query, guid);
                List<CMA_ICW> toAdd = new List<CMA_ICW>();
                if (company == "MyHeritage")
                {
                    foreach (CMA_ICW i in r)
                    {
                        if (r.Where(x => x.ICWID == i.MatchID && x.MatchID == i.ICWID).Count() == 0)
                            toAdd.Add(new CMA_ICW() { MatchID = i.ICWID, ICWID = i.MatchID });
                    }
                }
                return r.Union(toAdd).ToList();
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CMA_ICW>();
            }
        }

        public async Task<List<CMA_Chromo>> GetCMAChromo(string guid, string company, decimal minCm, decimal maxCm)
        {
            try
            {
                string query = string.Empty;
                switch (company)
                {
                    case "FTDNA":
                        // FTDNA segments of a pair can be stored with the kit on either side, so
                        // one branch selects where the kit is eKit1 and the other where it is
                        // eKit2. Each returns the opposite kit as KitID, and the cM bounds are
                        // inclusive.
                        query = "select eKit2 as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cmFloat as cM, snpsI as SNPS from FTDNA_Chromo2 where eKit1 = ?1  and cmfloat >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cmfloat <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                        " union select eKit1 as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cmFloat as cM, snpsI as SNPS from FTDNA_Chromo2 where eKit2 = ?1  and cmfloat >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cmfloat <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        // The outer distinct removes segments that both branches of the union
                        // return.
                        query = "select distinct KitID, chromosome, start, end,cm, snps\n" +
                                        "                            from(\n" +
                                        "                            select kitb as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cm as cM, snps as SNPS\n" +
                                        "                            from GM_Segment where kita = ?1 and cm >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cm <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                        "  UNION select kita as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cm as cM, snps as SNPS from GM_Segment where kitb = ?1 and cm >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cm <= " + maxCm.ToString(CultureInfo.InvariantCulture) + ")";
                        break;
                    case "23andMe":
                        // Chromosome 'X' becomes 23 so all values are numbers. This case has no cM
                        // filter and drops rows whose ehid is null or empty.
                        query = "select distinct KitID, chromosome, start, end,cm, snps\n" +
                                        "                            from(\n" +
                                        "                            select f.shareid as KitID, case when chromosome='X' then 23 else chromosome end as Chromosome, startpoint as Start, endpoint as End, GeneticDistance as cM, snps as SNPS\n" +
                                        "                            from meand23w_relatives r inner join meand23w_fianew f on f.shareid1=r.psid and f.shareid=r.ehid\n" +
                                        "                            where r.psid=?1 and ifnull(ehid,'') <> '') a";
                        break;
                    case "MyHeritage":
                        // cm is cast to float so the bounds compare numbers and not text.
                        query = "select guid2 as KitID, chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS from MH_Chromo where guid1 = ?1  and cast(cm as float) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(cm as float) <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                        " union select guid1 as KitID, chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS from MH_Chromo where guid2 = ?1  and cast(cm as float) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(cm as float) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                List<CMA_Chromo> r = await dbConnection.QueryAsync<CMA_Chromo>(query, guid);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<CMA_Chromo>();
            }
        }

        public async Task<int> Add_DGIndividual(DGIndividual di)
        {
            // Returns the Id of the individual with this source and personId, inserting it first
            // if missing. A failed lookup returns 0 without inserting, while insert errors
            // propagate. Rows are read through DNA_Login only to get their Id column.
            string query;

            try
            {
                query = "select * from DGIndividual where source=? and personId =? limit 1";
                List<DNA_Login> r = await dbConnection.QueryAsync<DNA_Login>(query, di.source, di.personId);
                if (r.Count > 0) return r[0].Id;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }

            // After the insert the row is looked up again by its natural key, and that lookup
            // supplies the returned Id.
            await dbConnection.InsertAsync(di);
            query = "select * from DGIndividual where source=? and personId =? limit 1";
            List<DNA_Login> r2 = await dbConnection.QueryAsync<DNA_Login>(query, di.source, di.personId);
            if (r2.Count > 0) return r2[0].Id;
            return 0;

        }


        public async Task<int> Add_DGTree(DGTree dt)
        {
            string query;
            try
            {
                // The same get-or-insert as Add_DGIndividual, keyed on source and the external
                // treeid.
                query = "select * from DGTree where source=? and treeid =? limit 1";
                List<DNA_Login> r = await dbConnection.QueryAsync<DNA_Login>(query, dt.source, dt.treeid);
                if (r.Count > 0) return r[0].Id;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }

            await dbConnection.InsertAsync(dt);
            query = "select * from DGTree where source=? and treeid =? limit 1";
            List<DNA_Login> r2 = await dbConnection.QueryAsync<DNA_Login>(query, dt.source, dt.treeid);
            if (r2.Count > 0) return r2[0].Id;
            return 0;
        }

        public async Task<List<DGIndividual>> Get_DGIndividual(string source, string treeid)
        {
            // ?1 binds source both to the join and to the where clause. dt.treeid is the external
            // tree id, and di.treeid holds DGTree's own id.
            string query = "select * from DGIndividual di INNER JOIN DGTree dt on di.treeid=dt.id and dt.source = ?1" +
                " where di.source = ?1" +
                "  and dt.treeid = ?2";
            List<DGIndividual> dgi = await dbConnection.QueryAsync<DGIndividual>(query, source, treeid); 
            return dgi;
        }

        public async Task<List<DGTree>> Get_DGTree(string source, string treeid)
        {
            string query = "select * from DGTree dt where  source = ? and treeid = ?";
            List<DGTree> dgt = await dbConnection.QueryAsync<DGTree>(query, source, treeid);
            return dgt;
        }

        public async Task<int> Add_DNALogin(DNA_Login dk)
        {
            string query;
            try
            {
                // The username is lowercased for this lookup, but the inserted row keeps
                // dk.username exactly as given. SQLite's = is case sensitive, so a stored name
                // with capitals is never found here.
                query = "select * from DNA_Login where company=? and username =? limit 1";
                List<DNA_Login> r = await dbConnection.QueryAsync<DNA_Login>(query, dk.company, dk.username.ToLower());
                if (r.Count > 0) return r[0].Id;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }

            await dbConnection.InsertAsync(dk);
            query = "select * from DNA_Login where company=? and username =? limit 1";
            List<DNA_Login> r2 = await dbConnection.QueryAsync<DNA_Login>(query, dk.company, dk.username.ToLower());
            if (r2.Count > 0) return r2[0].Id;
            return 0;
        }

        public async Task Add_DNATag(DNA_Tag dk)
        {
            try
            {
                // sqlite-net turns this Where into SQL. All four fields must match for a tag to
                // count as existing.
                DNA_Tag r = await dbConnection.Table<DNA_Tag>().Where(x => x.company == dk.company && x.matchguid == dk.matchguid && x.testguid == dk.testguid && x.name == dk.name).FirstOrDefaultAsync();
                bool insert = (r == null);
                if (insert)
                {

                    await dbConnection.InsertAsync(dk);
                }
                else
                {
                    // The existing creation date is kept, and UpdateAsync then writes dk by dk's
                    // own primary-key value.
                    dk.created_date = r.created_date;
                    await dbConnection.UpdateAsync(dk);
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
        }

        public async Task<int> Add_DNAKit(DNA_Kits dk)
        {
            string query;
            try
            {
                // An existing kit gets its name (with double quotes removed), id2 and id3 updated,
                // and its Id is returned. Unlike most Add methods, lookup and update errors are
                // rethrown. The insert path stores dk unchanged.
                query = "select * from DNA_Kits where company=? and guid =? limit 1";
                List<DNA_Kits> r = await dbConnection.QueryAsync<DNA_Kits>(query, dk.company, dk.guid);
                if (r.Count > 0)
                {
                    query = "update DNA_Kits set name=?, id2=?, id3=? where company=? and guid =?";
                    await dbConnection.ExecuteAsync(query, dk.name.Replace("\"",""), dk.id2, dk.id3, dk.company, dk.guid);
                    return r[0].Id;
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }


            await dbConnection.InsertAsync(dk);
            query = "select * from DNA_Kits where company=? and guid =? limit 1";
            List<DNA_Kits> r2 = await dbConnection.QueryAsync<DNA_Kits>(query, dk.company, dk.guid);
            if (r2.Count > 0) return r2[0].Id;
            return 0;
        }


        public async Task<int> AddMH_Match(MH_Match mm)
        {
            string query;
            try
            {
                // Upserts by guid. Copying Id and the progress fields from the stored row means
                // UpdateAsync replaces that row with the fresh match data but keeps its creation
                // date and its ICW, tree, chromosome and triangulation progress.
                query = "select * from MH_Match where guid=? limit 1";
                List<MH_Match> r = await dbConnection.QueryAsync<MH_Match>(query, mm.guid);
                if (r.Count > 0)
                {
                    mm.Id = r[0].Id;
                    mm.CreatedDate = r[0].CreatedDate;
                    mm.icwRunDate = r[0].icwRunDate;
                    mm.icwcMlow = r[0].icwcMlow;
                    mm.treeRunDate = r[0].treeRunDate;
                    mm.chromoRunDate = r[0].chromoRunDate;
                    mm.triagRunDate = r[0].triagRunDate;
                    await dbConnection.UpdateAsync(mm);
                    return r[0].Id;
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }

            // A new guid is inserted and its Id re-read. The unique guid index means a concurrent
            // insert of the same guid would fail here.
            await dbConnection.InsertAsync(mm);
            query = "select * from MH_Match where guid=? limit 1";
            List<MH_Match> r2 = await dbConnection.QueryAsync<MH_Match>(query, mm.guid);
            if (r2.Count > 0) return r2[0].Id;
            return 0;
        }

        public async Task AddMH_Chromo(MH_Chromo mc)
        {
            try
            {
                // A segment already counts as stored when guid, chromosome and start match. The
                // numbers are written into the SQL text and only guid is bound. The rows are read
                // as MH_Match only to count them.
                string query = "select * from MH_Chromo where guid=? and chromosome = " + mc.chromosome.ToString() + " and start = " + mc.start.ToString();
                List<MH_Match> r = await dbConnection.QueryAsync<MH_Match>(query, mc.guid);
                if (r.Count > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
            await dbConnection.InsertAsync(mc);
        }

        public async Task<bool> MH_HasChromo(string guid)
        {
            try
            {
                // COUNT returns a single row, so r is 0 when the match has no segments.
                string query = "select COUNT(*) from MH_Chromo where guid=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, guid);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task AddMH_Triangulation(MH_Triangulate mt)
        {
            try
            {
                // The triangulation key is kit, both match guids, chromosome and start. chromosome
                // and start are written into the SQL text.
                string query = "select COUNT(*) from MH_Triangulate where kitid=? and guid1=? and guid2=? and chromosome = " + mt.chromosome.ToString() + " and start = " + mt.start.ToString() + " limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, mt.kitid, mt.guid1, mt.guid2);
                if (r > 0) return; 

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
            await dbConnection.InsertAsync(mt);
        }

        public async Task AddMH_ICW(MH_ICW icw)
        {
            try
            {
                string id1 = icw.id1;
                string id2 = icw.id2;
                // Only this exact direction is checked, so (B,A) is inserted even when (A,B)
                // exists. GetCLICW and GetCMAICW add the missing reverse pairs when reading.
                string query = "select COUNT(*) from MH_ICW where id1=? and id2=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, id1, id2);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
            await dbConnection.InsertAsync(icw);
        }

        public async Task<bool> MH_HasICW(string guid)
        {
            try
            {
                // ICW counts as done when it has a run date or a positive stored cM threshold.
                // MH_UpdateICWcM alone is enough to make this true.
                string query = "select COUNT(*) from MH_Match where guid=? and (icwRunDate is not null or icwcMlow > 0.0) limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, guid);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> MH_HasTriag(string guid, string mh1, string mh2)
        {
            try
            {
                string query = "select COUNT(*) from MH_Triangulate where kitid=? and guid1=? and guid2=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, guid, mh1, mh2);
                return (r > 0);
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task MH_UpdateICW(string guid)
        {
            await dbConnection.ExecuteAsync("update MH_Match set icwRunDate=date('now') where guid=?", guid);
        }

        public async Task MH_UpdateICW(string guid, decimal cmLow)
        {
            // Sets the run date to today's date text and stores the threshold in invariant format,
            // so 7.5 is written as 7.5.
            await dbConnection.ExecuteAsync("update MH_Match set icwRunDate=date('now'), icwcMlow = " + cmLow.ToString(CultureInfo.InvariantCulture) + " where guid=?", guid);
        }

        public async Task MH_UpdateICWcM(string guid, decimal cmLow)
        {
            await dbConnection.ExecuteAsync("update MH_Match set icwcMlow = " + cmLow.ToString(CultureInfo.InvariantCulture) + " where guid=?", guid);
        }

        public async Task MH_UpdateTriangulate(string guid)
        {
            await dbConnection.ExecuteAsync("update MH_Match set triagRunDate=date('now') where guid=?", guid);
        }

        public async Task<int> AddMH_Tree(MH_Tree mt)
        {
            string query;
            try
            {
                // Get-or-insert on treeurl, returning the tree's Id. Errors are rethrown.
                query = "select * from MH_Tree where treeurl=? limit 1";
                List<MH_Tree> r = await dbConnection.QueryAsync<MH_Tree>(query, mt.treeurl);
                if (r.Count > 0) return r[0].Id;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }

            await dbConnection.InsertAsync(mt);
            query = "select * from MH_Tree where treeurl=? limit 1";
            List<MH_Tree> r2 = await dbConnection.QueryAsync<MH_Tree>(query, mt.treeurl);
            if (r2.Count > 0) return r2[0].Id;
            return 0;
        }

        public async Task<List<MH_Match>> MH_GetMatches(string guid)
        {
            try
            {
                // On any error, including cancellation, this returns null rather than an empty
                // list, so callers must check for null.
                string query = "select * from MH_Match where testid=?";
                List<MH_Match> r = await dbConnection.QueryAsync<MH_Match>(query, guid);
                return r;
            }
            catch
            {
                return null;
            }
        }

        public async Task<List<MH_Ancestors>> MH_Get_Individual(string source, string treeid)
        {
            // The source argument is used as the tree URL to match.
            string query = "select a.* from MH_Ancestors a inner join MH_Tree t on t.id=a.treeid where t.Treeurl = ?";
            List<MH_Ancestors> dgi = await dbConnection.QueryAsync<MH_Ancestors>(query, source);
            return dgi;
        }

        public async Task<string> MH_Get_Tree(string guid)
        {
            // The scalar is the first row's treeid. When there is no row or the value is null, an
            // empty string is returned.
            string query = "select treeid from MH_Match m inner join MH_Tree t on m.tree_url=t.treeurl where guid=?";
            string r = await dbConnection.ExecuteScalarAsync<string>(query, guid);
            return r ?? string.Empty;
        }

        public async Task AddMH_Ancestors(MH_Ancestors mh)
        {
            try
            {
                // An ancestor is keyed on tree and personId. TreeId is passed as text, and
                // SQLite's column affinity lets it match a numeric column.
                string query = "select COUNT(*) from MH_Ancestors where TreeId=? and personId =? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, mh.TreeId.ToString(), mh.personId);
                if (r > 0) return; 

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
            await dbConnection.InsertAsync(mh);
        }

        public async Task<bool> MH_HasTree(string guid)
        {
            try
            {
                // A tree counts as present only if it was fetched within the last 90 days. A
                // missing run date is replaced by a fixed old date so it always counts as stale.
                // The text comparison works because date() writes yyyy-mm-dd.
                string query = "select COUNT(*) from MH_Match where guid=? and ifnull(treeRunDate,'2018-01-01') > date('now', '-90 days') limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, guid);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task MH_UpdateTree(string guid)
        {
            await dbConnection.ExecuteAsync("update MH_Match set treeRunDate=date('now') where guid=?", guid);
        }

        public async Task MHClearChromosome(string guid)
        {
            // Deletes segments of every match whose guid slice from character 10 equals the test
            // id, then clears the chromosome run date so those matches are due again.
            await dbConnection.ExecuteAsync("delete from MH_Chromo where guid in (select guid from MH_MATCH where substring(guid,10,38) = ?1)", guid);
            await dbConnection.ExecuteAsync("update MH_MATCH set chromoRunDate=null where testid = ?", guid);
        }

        public async Task MHClearICW(string guid)
        {
            await dbConnection.ExecuteAsync("update MH_MATCH set icwRunDate=null where testid = ?", guid);
        }

        public async Task MHClearTriag(string guid)
        {
            await dbConnection.ExecuteAsync("update MH_MATCH set triagRunDate=null where testid = ?", guid);
        }

        public async Task MHClearTrees(string guid)
        {
            // The same slice of guid picks the matches whose tree ancestors are deleted. Clearing
            // treeRunDate then makes MH_HasTree return false for them.
            await dbConnection.ExecuteAsync("delete from MH_Ancestors where matchid in (select matchid from MH_MATCH where substring(guid,10,38) = ?)", guid);
            await dbConnection.ExecuteAsync("update MH_MATCH set treeRunDate=null where testid = ?", guid);
        }

        public async Task<List<MH_Match>> GetMHMatchDataForGuid(string guid)
        {
            // GF_Sync null marks rows not yet synced, and MHMatchGF_Sync sets it. Rows come back
            // strongest first.
            string query = "select * from MH_Match where testid = ? and GF_Sync is null order by totalCM desc";
            List<MH_Match> r = await dbConnection.QueryAsync<MH_Match>(query, guid);
            return r;
        }

        public async Task<List<KSMatch>> GetMHMatchDataForGuid_KS(string guid)
        {
            // The segment counts come from a left join, so matches with no segments get a null
            // count. printf rounds cM to one decimal; for example, 123.456 becomes '123.5'.
            string query = "select m.id as Id, tree_size as TreeCount, printf('%.1f', TotalCM) as SharedCM, estimated_relationship as CompanyRelationship, tree_url as FamilyTree,\n" +
                "notes as Notes, 'https://www.cmtool.example/DBC/sharedcm.html' || printf('%.1f', totalCM) as CalculatedRelationship,\n" +
                "Name as Name, ' ' as Contact, ChromosomeCount as NumberofSegments\n" +
                "from MH_Match m\n" +
                "left\n" +
                "join (select mc.testid, mc.matchid, count(*) as ChromosomeCount from MH_Match mc inner join MH_Chromo cc on mc.testid = cc.guid1 and mc.matchid = cc.guid2\n" +
                "group by mc.testid, mc.matchid) c on m.testid = c.testid and m.matchid = c.matchid\n" +
                "where m.testid = ?\n" +
                "order by totalCM desc;";
            List<KSMatch> r = await dbConnection.QueryAsync<KSMatch>(query, guid);
            return r;
        }

        public async Task MHMatchGF_Sync(int id)
        {
            // Stamps today's local date as yyyy-MM-dd text. The integer id is written into the SQL
            // text.
            string query = "update MH_Match set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<MH_ICW>> GetMHICWDataForGuid(string guid)
        {
            // Both ends of a pair must be matches of the same test, bound once through ?1. Only
            // pairs not yet synced are returned.
            string query = "select i.*\n" +
                                    "from MH_ICW i\n" +
                                    "join MH_Match m1 on m1.matchid = i.id1\n" +
                                    "join MH_Match m2 on m2.matchid = i.id2\n" +
                                    "where m1.testid = ?1 and m2.testid = ?1 and i.GF_Sync is null ";
            List<MH_ICW> r = await dbConnection.QueryAsync<MH_ICW>(query, guid);
            return r;
        }

        public async Task MHICWGF_Sync(int id)
        {
            string query = "update MH_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<MH_Chromo>> GetMHChromoDataForGuid(string guid)
        {
            // A segment is linked to a match in either orientation of guid1 and guid2.
            string query = "select c.*\n" +
                            "from MH_Match m\n" +
                            "join MH_Chromo c on ((c.guid1 = m.testid and c.guid2 = m.matchid) or (c.guid2 = m.testid and c.guid1 = m.matchid))\n" +
                            "where testid = ? and c.GF_Sync is null ";
            List<MH_Chromo> r = await dbConnection.QueryAsync<MH_Chromo>(query, guid);
            return r;
        }

        public async Task MHChromoGF_Sync(int id)
        {
            string query = "update MH_Chromo set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<Ancestry_matchGroups>> GetGroupData()
        {
            string query = "select * from Ancestry_matchGroups";
            List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query);
            return r;
        }

        public async Task<List<Ancestry_matchGroups>> GetAncestryMatchDataForGuid(string guid)
        {
            // A match is due for sync when it was never synced or was synced before its
            // created_date. AddGroupItem keeps the old created_date when it replaces a row, so a
            // replacement alone does not make the row due again.
            string query = "select * from Ancestry_matchGroups where testGuid = ? and (GF_Sync is null or date(GF_Sync) < date(created_date)) order by sharedCentimorgans desc";
            List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, guid);
            return r;
        }

        public async Task<List<KSMatch>> GetAncestryMatchDataForGuid(string guid, string surname, string given)
        {
            string cmd = string.Empty;
            object[] args;
            // When either name is given, matches are filtered by tree people. Stored surnames lose
            // apostrophes and stored given names lose periods before the upper-case comparison,
            // while the arguments are only uppercased. For example, a stored "J." matches "j", but
            // not "J.".
            if (!string.IsNullOrEmpty(surname) || !string.IsNullOrEmpty(given))
            {
                cmd = "join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = ? and replace(upper(t.Surname),'''','') = ? and replace(upper(t.Given),'.','') = ? group by m.matchTreeId, testGuid, matchGuid order by count(distinct t.Id) desc";
                // A null argument binds as SQL null, and "= null" matches no row, so giving only
                // one of the two names returns nothing.
                args = new object[] { guid, surname?.ToUpper(), given?.ToUpper() };
            }
            else
            {
                cmd = " where m.testguid = ? order by sharedCentimorgans desc";
                args = new object[] { guid };
            }

            // cmd is appended right after the FROM alias. It holds either the tree join with its
            // where and group by, or a where clause that starts with a space.
            string query = "select m.matchGuid as MatchId, m.Id, m.matchTreeNodeCount as TreeCount, printf('%.1f', m.sharedCentimorgans) as SharedCM, m.groupName as CompanyRelationship, m.matchTreeId as FamilyTree, m.note as Notes, 'https://www.cmtool.example/DGC/sharedcm.html?' || printf('%.1f', m.sharedCentimorgans) as CalculatedRelationship, m.matchTestDisplayName as Name, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || m.matchGuid as Contact, 'https://www.cmtool.example/DGC/sharedcm.html?' || printf('%.1f', m.sharedCentimorgans) as CalculatedRelationship, m.matchTestDisplayName as Name, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || m.matchGuid as MatchLink from Ancestry_matchGroups m " + cmd;
            List<KSMatch> r = await dbConnection.QueryAsync<KSMatch>(query, args);
            return r;
        }

        public async Task AncestryMatchGF_Sync(int id)
        {
            string query = "update Ancestry_matchGroups set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<Ancestry_ICW>> GetAncestryICWDataForGuid(string guid)
        {
            // Uses the same reversed-pair union as GetCLICW's "Ancestry" case, carrying Id,
            // created_date and GF_Sync along. A reversed row keeps the stored row's Id, so syncing
            // it marks that stored row. There is no cM filter.
            string query = "select distinct matchid, icwid, icw.Id\n" +
                                    "                                from ancestry_matchgroups mgm\n" +
                                    "                                    INNER\n" +
                                    "                                    join (select a1.matchid, a1.icwid, a1.created_date, a1.GF_Sync, a1.Id\n" +
                                    "                                from Ancestry_ICW a1\n" +
                                    "                                    union\n" +
                                    "                                    select a2.icwid, a2.matchid, a2.created_date, a2.GF_Sync, a2.Id\n" +
                                    "                                    from Ancestry_ICW a2\n" +
                                    "                                    left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid\n" +
                                    "                                    where a3.matchid is null)\n" +
                                    "                                    icw on mgm.matchguid = icw.matchid\n" +
                                    "                                    INNER join ancestry_matchgroups mgi on mgi.matchguid = icw.icwid  and mgi.testguid = mgm.testguid\n" +
                                    "                                    where mgm.testguid = ? and (icw.GF_Sync is null or date(icw.GF_Sync) < date(icw.created_date))";
            List<Ancestry_ICW> r = await dbConnection.QueryAsync<Ancestry_ICW>(query, guid);
            return r;
        }

        public async Task AncestryICWGF_Sync(int id)
        {
            string query = "update Ancestry_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<Ancestry_matchGroups>> GetAncestryTreeGroupData(string guid, decimal minCm, decimal maxCm)
        {
            // The tree work list holds matches with no tree run date, no stored tree rows, a tree
            // id and a tree not marked private, within inclusive cM bounds and strongest first.
            string query = "select * from Ancestry_matchGroups mg where testGuid = ? and (treeRunDate is null) and not exists (select * from Ancestry_matchTrees mt where mt.matchid=mg.matchguid) and ifnull(matchTreeId,'') <> ''  and matchtreeisprivate<>'True' and sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " order by sharedCentimorgans desc";
            List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, guid);
            return r;
        }
        

        public async Task<bool> AncestryNeedTree(string matchGuid)
        {
            try
            {
                // A tree is needed when the match has no tree run date and its tree id is neither
                // empty nor just the fixed pedigree address with nothing after it. The scalar is
                // the first column of the first row, so non-null means a row was found if that
                // column is filled.
                string query = "select * from Ancestry_matchGroups where matchguid=? and treeRunDate is null and ifnull(matchtreeid,'')<>'' and ifnull(matchtreeid,'http://trees.ancestry.com/pt/pedigree.aspx?tid=')<>'http://trees.ancestry.com/pt/pedigree.aspx?tid='";

                string r = await dbConnection.ExecuteScalarAsync<string>(query, matchGuid);
                return (r != null);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Errors other than cancellation return true, so a failed check leads to fetching
                // the tree.
                return true;
            }
        }

        public async Task AddAncestry_kit(Ancestry_Kit obj)
        {
            // Double quotes are removed for the lookup only; the inserted object keeps its
            // original text. An account already stored with this username and password is not
            // added again.
            string strName = obj.username.Replace("\"", string.Empty);
            string strPassword = obj.password.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from Ancestry_Kit where username=? and password=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strName, strPassword);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddAncestryEthnicity(Ancestry_matchEthnicity obj)
        {
            try
            {

                // Ethnicity is stored once per match guid, whatever the test.
                string query = "select COUNT(*) from Ancestry_matchEthnicity where matchGuid=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.matchGuid);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task<bool> AncestryNeedSegmentInfo(string testGuid, string matchGuid)
        {
            try
            {
                // Returns true when no group row exists or segment info has not been fetched.
                // UpdateGroupItem sets the flag, and AncestryClearSegmentInfo clears it again.
                string query = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=?";
                List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, matchGuid, testGuid);
                if (r.Count == 0 || !r[0].fetchedSegmentInfo) return true;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
            return false;
        }
        public async Task<bool> AncestryNeedEthnicity(string matchGuid)
        {
            try
            {
                // Rows are read as Ancestry_Kit only to count them. Errors return false, so a
                // failed check means no fetch.
                string query = "select * from Ancestry_matchEthnicity where matchGuid=?";
                List<Ancestry_Kit> r = await dbConnection.QueryAsync<Ancestry_Kit>(query, matchGuid);
                return (r.Count == 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task AddAncestryMatchDetail(Ancestry_matchDetail obj)
        {
            try
            {

                string query = "select COUNT(*) from Ancestry_matchDetail where testGuid=? and matchGuid=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.testGuid, obj.matchGuid);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task<bool> AncestryNeedMatchDetail(string testGuid, string matchGuid)
        {
            try
            {
                string query = "select * from Ancestry_matchDetail where testGuid=? and matchGuid=?";
                List<Ancestry_Kit> r = await dbConnection.QueryAsync<Ancestry_Kit>(query, testGuid, matchGuid);
                return (r.Count == 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> AncestryNeedICW(string testGuid, string matchGuid)
        {
            try
            {
                // max() returns one row even when nothing matches, so an unknown match also gives
                // null and counts as needing ICW. Errors return true.
                string query = "select max(icwRunDate) from Ancestry_matchGroups where matchguid=? and testguid=?";

                string r = await dbConnection.ExecuteScalarAsync<string>(query, matchGuid, testGuid);
                return (r==null);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return true;
            }
        }

        public async Task AddGroupItem(Ancestry_matchGroups obj)
        {
            // Replaces the stored match row with the new one, carrying over the ICW run date, tree
            // run date and creation date. If a stored row exists and the new display name or admin
            // name contains "name unavailable" (case sensitive), the stored row is left as it was.
            string strName = obj.matchTestDisplayName.Replace("\"", string.Empty);
            string strAdmin = obj.matchTestAdminDisplayName.Replace("\"", string.Empty);
            try
            {
                string query = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=? limit 1";
                List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, obj.matchGuid, obj.testGuid);
                if (r.Count > 0 && strName.Contains("name unavailable")) return;
                if (r.Count > 0 && strAdmin.Contains("name unavailable")) return;

                if (r.Count > 0)
                {
                    obj.icwRunDate = r[0].icwRunDate;
                    obj.treeRunDate = r[0].treeRunDate;
                    obj.created_date = r[0].created_date;
                                        
                    // The old row is deleted before the insert below, which writes the new one.
                    query = "delete from Ancestry_matchGroups where matchGuid=? and testGuid=?";
                    await dbConnection.ExecuteAsync(query, obj.matchGuid, obj.testGuid);
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            // Lookup and delete errors are swallowed, so the insert still runs.
            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task UpdateGroupItem(string testGuid, string matchGuid, decimal totalSharedCentimorgans, decimal longestSegmentCentimorgans)
        {
            // Marks segment info as fetched and stores both cM totals in invariant format.
            // AncestryNeedSegmentInfo reads this flag.
            string query = "update Ancestry_matchGroups set fetchedSegmentInfo=true, totalSharedCentimorgans=" + totalSharedCentimorgans.ToString(CultureInfo.InvariantCulture) + ", longestSegmentCentimorgans=" + longestSegmentCentimorgans.ToString(CultureInfo.InvariantCulture) + " where testGuid=? and matchGuid=?";
            await dbConnection.ExecuteAsync(query, testGuid, matchGuid);
        }

        public async Task<List<Ancestry_matchTrees>> GetMatchTreeData()
        {
            string query = "select * from Ancestry_matchTrees";
            List<Ancestry_matchTrees> r = await dbConnection.QueryAsync<Ancestry_matchTrees>(query);
            return r;
        }

        public async Task AddAncestryProfile(Ancestry_Profiles obj)
        {
            string strId = obj.guid.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from Ancestry_Profiles where guid=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strId);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            await dbConnection.InsertAsync(obj);
        }

        public async Task AddMatchTreeItem(Ancestry_matchTrees obj)
        {
            // A person already stored for this match is skipped. Otherwise any row holding the
            // same relid in the same match's tree is deleted, so the new person takes that
            // position. Each step, including the insert, swallows its own errors.
            string strId = obj.matchid.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from Ancestry_matchTrees where matchid=? and personid=? limit 1";

                int r = await dbConnection.ExecuteScalarAsync<int>(query, strId, obj.personId);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

			try
			{
                //new tree, no additional needed, delete and re-enter
				string query = "select COUNT(*) from Ancestry_matchTrees where matchid=? and relid=? limit 1";
				int r = await dbConnection.ExecuteScalarAsync<int>(query, strId, obj.relid);
				if (r > 0) 
				{
                    await dbConnection.ExecuteAsync("delete from Ancestry_matchTrees where matchid =? and relid=?", strId, obj.relid);
                }

			}
			catch(System.OperationCanceledException)
			{
				throw;
			}
			catch
			{
				////nothing
			}

			obj.loginUsername = this.Username;
            obj.sync = "0";
            try
            {
                await dbConnection.InsertAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
        }

        public async Task UpdateAncestryTree(string matchGuid)
        {
            // The date text written here is what GetAncestryTreeGroupData and AncestryNeedTree
            // treat as done.
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set treeRunDate=date('now') where matchguid=?", matchGuid);
        }

        public async Task UpdateKSMatchNotes(KSMatch match)
        {
            // Filters by matchGuid only, so every test's row for that match gets the same note.
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set note=? where matchGuid=?", match.Notes, match.MatchId);
        }

        public async Task<List<Ancestry_matchGroups>> GetAncestryICWTodo(string guid, decimal minCm, decimal maxCm)
        {
            // ICW is due when icwRunDate is null or not after a fixed early date text.
            // AncestryClearICW sets it to null.
            string query = "select * from Ancestry_matchGroups mg where testGuid = ? and ifnull(icwRunDate,'2018-01-01') <= '2018-01-01' and sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " order by sharedCentimorgans desc";
            List<Ancestry_matchGroups> r = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, guid);
            return r;
        }

        public async Task UpdateAncestryICW(int id)
        {
            // The integer id is compared as quoted text, and SQLite's integer affinity on the id
            // column makes '42' match 42.
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set icwRunDate=date('now') where id='" + id.ToString() + "'");
        }
        public async Task UpdateAncestryICW(string testGuid, string matchGuid)
        {
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set icwRunDate=date('now') where testGuid=? and matchGuid=?", testGuid, matchGuid);
        }

        public async Task AddICWItem(Ancestry_ICW obj)
        {
            // A pair is skipped only when this exact matchid and icwid combination is stored. The
            // reverse direction is handled when reading.
            string strId = obj.matchid.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from Ancestry_ICW where matchid=? and icwid=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strId, obj.icwid);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            obj.loginUsername = this.Username;
            obj.sync = "0";

            // A plain insert: InsertOrReplace wrote every new pair with Id 0 over the last one.
            await dbConnection.InsertAsync(obj);
        }


        public async Task AncestryClearSegmentInfo(string guid)
        {
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set fetchedSegmentInfo=false, totalSharedCentimorgans=0, longestSegmentCentimorgans=0 where testGuid = ?", guid);
        }

        public async Task AncestryClearICW(string guid)
        {

            // Deletes only pairs whose two ends are both matches of this test, with ?1 bound once.
            // It then clears the run date so GetAncestryICWTodo lists those matches again.
            await dbConnection.ExecuteAsync("delete from Ancestry_ICW where matchid in (select matchguid from Ancestry_matchGroups where testGuid = ?1) and icwid in (select matchguid from Ancestry_matchGroups where testGuid = ?1)", guid);
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set icwRunDate=null where testGuid = ?", guid);
        }

        public async Task AncestryClearTrees(string guid)
        {
            // The tree rows go first, then treeRunDate is cleared. The empty tree table and the
            // null date together put the matches back on GetAncestryTreeGroupData's list.
            await dbConnection.ExecuteAsync("delete from Ancestry_matchTrees where matchid in (select matchguid from Ancestry_matchGroups where testGuid = ?)", guid);
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set treeRunDate=null where testGuid = ?", guid);
        }

        public async Task AncestryClearEthnicity(string guid)
        {
            await dbConnection.ExecuteAsync("delete from Ancestry_matchEthnicity where matchguid in (select matchguid from Ancestry_matchGroups where testGuid = ?)", guid);
        }

        public async Task AddGM_Match(GM_Match obj)
        {
            try
            {

                // A match is keyed on the ordered kit pair, so (A,B) and (B,A) are separate rows.
                string query = "select COUNT(*) from GM_Match where kita=? and kitb=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.kita, obj.kitb);
                if (r > 0) return;


            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddGM_Kit(GM_Kit obj)
        {
            try
            {

                string query = "select COUNT(*) from GM_Kit where kit_num=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.kit_num);
                if (r > 0) return;


            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddGM_Segment(GM_Segment obj)
        {
            try
            {

                // A segment is keyed on the kit pair, chromosome and p1, and the two numbers are
                // written into the SQL text.
                string query = "select COUNT(*) from GM_Segment where kita=? and kitb=? and chromosome = " + obj.chromosome.ToString() + " and p1=" + obj.p1.ToString() + " limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.kita, obj.kitb);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task<bool> GM_HasSegment(GM_Match obj)
        {
            try
            {
                // All exceptions, including cancellation, return false here.
                string query = "select COUNT(*) from GM_Segment where kita=? and kitb=?";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.kita, obj.kitb);
                return (r > 0);
            }
            catch
            {
                return false;
            }
        }

        public async Task AddGM_ICW(GM_ICW obj)
        {
            // Writes the pair in both directions with the same totalCM, formatted in invariant
            // culture, so a lookup from either kit finds it.
            string query = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES(?, ?, " + obj.totalCM.ToString(CultureInfo.InvariantCulture) + ")";
            await dbConnection.ExecuteAsync(query, obj.kita, obj.kitb);
            query = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES(?, ?, " + obj.totalCM.ToString(CultureInfo.InvariantCulture) + ")";
            await dbConnection.ExecuteAsync(query, obj.kitb, obj.kita);
        }

        public async Task AddGM_ICW(List<GM_ICW> obj)
        {
            // The loop runs over a copy because pairs already stored are removed from the caller's
            // list, which is therefore changed by this call. The rest go into one InsertAllAsync
            // call, with true asking for a single transaction.
            foreach (GM_ICW i in obj.ToList())
            {
                try
                {

                    string query = "select COUNT(*) from GM_ICW where kita = ? and kitb=? limit 1";
                    int r = await dbConnection.ExecuteScalarAsync<int>(query, i.kita, i.kitb);
                    if (r > 0) obj.Remove(i);

                }
                catch(System.OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
            }

            await dbConnection.InsertAllAsync(obj, true);
        }

        public async Task<bool> GM_HasICW(GM_Match obj)
        {
            try
            {

                // ICW counts as done when icwdate is set and not 0. GMClearICW writes 0.
                string query = "select COUNT(*) from GM_Match where kita=? and kitb=? and (icwdate is not null and icwdate <> 0) limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.kita, obj.kitb);
                return (r > 0);


            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task GM_UpdateICW(GM_Match obj)
        {
            await dbConnection.ExecuteAsync("update GM_Match set icwdate=date('now') where kita=? and kitb=?", obj.kita, obj.kitb);

        }

        public async Task AddGM_Triag(List<GM_Triag> obj)
        {
            // Inserts every row with no duplicate check, as one transaction.
            await dbConnection.InsertAllAsync(obj, true);
        }

        public async Task<bool> GM_HasTriag(GM_Match obj)
        {
            // There is no try here, so query errors reach the caller.
            int r = await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from GM_Triag where kita=? and kitb=?", obj.kita, obj.kitb);
            return (r > 0);
        }

        public async Task<List<GM_Triag>> GetGM_Triag(string kit)
        {
            return await dbConnection.QueryAsync<GM_Triag>("select * from GM_Triag where kita=? order by kitb, chromosome, p1", kit);
        }

        /// <summary>
        /// The kit's matches, segments, ICW pairs, triangulated segments and WikiTree trees, counted.
        /// </summary>
        public async Task<List<int>> GM_KitCounts(string kit)
        {
            // The counts are in a fixed order: matches, segments, ICW pairs, triangulated
            // segments, WikiTree trees. Callers read them by position. The ICW count includes
            // GM_ICW rows whose first kit is one of this kit's matches.
            var counts = new List<int>();
            counts.Add(await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from GM_Match where kita=?", kit));
            counts.Add(await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from GM_Segment where kita=?", kit));
            counts.Add(await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from GM_ICW i inner join GM_Match m on m.kitb=i.kita where m.kita=?", kit));
            counts.Add(await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from GM_Triag where kita=?", kit));
            counts.Add(await dbConnection.ExecuteScalarAsync<int>("select COUNT(*) from DGTree t inner join GM_Kit k on t.treeid=k.WTNameID inner join GM_Match m on m.kitb=k.kit_num where t.source=? and m.kita=?", "WikiTree", kit));
            return counts;
        }

        public async Task GMClearChromosome(string kit)
        {
            // Removes only segments where the kit is kita. Rows stored with the kit as kitb stay.
            await dbConnection.ExecuteAsync("delete from GM_Segment where kita=?", kit);
        }

        /// <summary>
        /// ICW pairs are kept per match, so the pairs of this kit's matches go, and their ICW is due again.
        /// </summary>
        public async Task GMClearICW(string kit)
        {
            // kit is passed twice because the statement has two placeholders. The 0 written to
            // icwdate makes GM_HasICW report the ICW as not done.
            await dbConnection.ExecuteAsync("delete from GM_ICW where kita in (select kitb from GM_Match where kita=?) or kitb in (select kitb from GM_Match where kita=?)", kit, kit);
            await dbConnection.ExecuteAsync("update GM_Match set icwdate=0 where kita=?", kit);
        }

        public async Task GMClearTriag(string kit)
        {
            await dbConnection.ExecuteAsync("delete from GM_Triag where kita=?", kit);
        }

        public async Task GMClearTrees(string kit)
        {
            // The subquery has two placeholders, source and kit. The first delete adds one more
            // for DGIndividual.source, which is why "WikiTree" is bound twice there. Individuals
            // are deleted first because they are found through the Ids of trees that still exist.
            string trees = "select t.Id from DGTree t inner join GM_Kit k on t.treeid=k.WTNameID inner join GM_Match m on m.kitb=k.kit_num where t.source=? and m.kita=?";
            await dbConnection.ExecuteAsync("delete from DGIndividual where source=? and treeid in (" + trees + ")", "WikiTree", "WikiTree", kit);
            await dbConnection.ExecuteAsync("delete from DGTree where Id in (" + trees + ")", "WikiTree", kit);
        }

        public async Task ResetFTDNA(string kit)
        {
            try
            {
                // An update run through QueryAsync, which returns no rows. It clears icw_date on
                // every FTDNA_MATCHES2 row, for all kits, and errors other than cancellation are
                // ignored.
                string query = "update FTDNA_MATCHES2 set icw_date=null";
                List<FTDNA_Kit> r = await dbConnection.QueryAsync<FTDNA_Kit>(query);
                if (r.Count > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        public async Task AddFTDNA_kit(FTDNA_Kit obj)
        {
            // Same rule as AddAncestry_kit: quotes are stripped for the lookup only, and an
            // existing username and password pair is not stored twice.
            string strName = obj.username.Replace("\"", string.Empty);
            string strPassword = obj.password.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from FTDNA_Kit where username=? and password=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strName, strPassword);
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }

            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddFTDNA_matchitem(FTDNA_Matches obj)
        {
            string str = obj.Name.Replace("\"", string.Empty);
            try
            {
                // An existing pair is deleted and the new row inserted, keeping the old icw_date
                // and created_date, so fresh match data does not reset ICW progress.
                string query = "select * from FTDNA_Matches where resultid1=? and resultid2=? limit 1";
                List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, obj.resultId1, obj.resultId2);
                if (r.Count > 0)
                {
                    query = "delete from FTDNA_Matches where resultid1=? and resultid2=?";
                    await dbConnection.ExecuteAsync(query, obj.resultId1, obj.resultId2);

                    try
                    {
                        obj.icw_date = r[0].icw_date;

                    }
                    catch
                    {
                        //nada
                    }
                    try
                    {
                        obj.created_date = r[0].created_date;

                    }
                    catch
                    {
                        //nada
                    }
                    try
                    {
                        obj.icw_date = r[0].icw_date;

                    }
                    catch
                    {
                        //nada
                    }
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddFTDNA_matchitem2(FTDNA_Matches2 obj)
        {
            string str = obj.Name.Replace("\"", string.Empty);
            try
            {
                // Same replace-and-keep rule on the eKit table. The old row is read as
                // FTDNA_Matches, so only columns named like FTDNA_Matches properties are carried
                // over.
                string query = "select * from FTDNA_Matches2 where eKit1=? and eKit2=? limit 1";
                List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, obj.eKit1, obj.eKit2);
                if (r.Count > 0)
                {
                    query = "delete from FTDNA_Matches2 where eKit1=? and eKit2=?";
                    await dbConnection.ExecuteAsync(query, obj.eKit1, obj.eKit2);

                    try
                    {
                        obj.icw_date = r[0].icw_date;

                    }
                    catch
                    {
                        //nada
                    }
                    try
                    {
                        obj.created_date = r[0].created_date;

                    }
                    catch
                    {
                        //nada
                    }
                    try
                    {
                        obj.icw_date = r[0].icw_date;

                    }
                    catch
                    {
                        //nada
                    }
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task UpdateFTDNAMatch(FTDNA_Matches fm)
        {
            await dbConnection.UpdateAsync(fm);
        }
        public async Task UpdateFTDNAMatch2(FTDNA_Matches2 fm)
        {
            await dbConnection.UpdateAsync(fm);
        }

        public async Task AddFTDNA_icw(FTDNA_ICW obj)
        {

            try
            {
                // The insert is inside the try, so insert errors are swallowed along with lookup
                // errors.
                string query = "select COUNT(*) from FTDNA_ICW where resultid1=? and resultid2=? and icw_resultId2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.resultId1, obj.resultId2, obj.icw_resultId2);
                if (r > 0) return;
                await dbConnection.InsertAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        public async Task AddFTDNA_icw2(List<FTDNA_ICW2> lobj)
        {

            try
            {

                // Iterates over a copy so stored triples can be removed from the caller's list.
                // The rest are inserted in one transaction, and any error in the loop or the
                // insert is swallowed.
                foreach (FTDNA_ICW2 obj in lobj.ToList())
                {
                    string query = "select COUNT(*) from FTDNA_ICW2 where eKitKit=? and eKitMatch1=? and eKitMatch2=? limit 1";
                    int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.eKitKit, obj.eKitMatch1, obj.eKitMatch2);
                    if (r > 0) lobj.Remove(obj);
                }

                if (lobj.Count > 0) await dbConnection.InsertAllAsync(lobj, true);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        public async Task<List<FTDNA_ICW>> Todo_ICW2(string resultId1)
        {
            // Lists ICW rows that have no matching segment row, using a left join with a null
            // check.
            string query = "select fi.* from ftdna_icw2 fi left join ftdna_chromo2 fi2 on fi.ekit1 = fi2.ekit1 and fi.ekit2 = fi2.ekit2 where fi2.id is null and fi.ekit1=?";
            List<FTDNA_ICW> r = await dbConnection.QueryAsync<FTDNA_ICW>(query, resultId1);
            return r;
        }


        public async Task<List<FTDNA_Matches>> Todo_ICW(string resultId1)
        {
            // ICW is due when icw_date is null, 0, or inside a fixed range of date texts that is
            // scheduled again.
            string query = "select distinct fm.* from FTDNA_Matches fm where (fm.icw_date is null or fm.icw_date=0 or (fm.icw_date >= '2018-02-06' and fm.icw_date <= '2018-02-10')) and fm.resultId1=?";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, resultId1);
            return r;
        }

        public async Task<List<FTDNA_Matches>> Todo_FTDNA_Tree(string resultId1)
        {
            // The tree key is the familyTreeUrl with its fixed share prefix removed. A match is
            // due when it has a tree URL but no FTDNA_Tree row with that key.
            string query = "select fm.* from FTDNA_Matches fm left join FTDNA_Tree ft on replace(fm.familyTreeUrl,'https://www.familytreedna.com/my/family-tree/Share?k=','')=ft.personKitNum where ft.treeid is null and familyTreeUrl is not null and familyTreeUrl <>'' and fm.resultId1=? order by totalCM desc";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, resultId1);
            return r;
        }


        public async Task AddFTDNA_Chromo(FTDNA_Chromo obj)
        {
            try
            {
                // A segment is keyed on both result ids, chromosome, snps and p1, with the numbers
                // passed as text.
                string query = "select COUNT(*) from FTDNA_Chromo where resultId1=? and resultId2=? and chromosome=? and snps=? and p1=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.resultId1, obj.resultId2, obj.chromosome.ToString(), obj.snps, obj.p1.ToString());
                if (r > 0) return;
                await dbConnection.InsertAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        public async Task AddFTDNA_Chromo2(FTDNA_Chromo2 obj)
        {
            try
            {
                // Same segment key on the eKit table, with snpsI as the SNP column.
                string query = "select COUNT(*) from FTDNA_Chromo2 where ekit1=? and ekit2=? and chromosome=? and snpsI=? and p1=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.eKit1, obj.eKit2, obj.chromosome.ToString(), obj.snpsI.ToString(), obj.p1.ToString());
                if (r > 0) return;
                await dbConnection.InsertAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }
        public async Task AddFTDNA_Tree(FTDNA_Tree obj)
        {
            try
            {
                string query = "select COUNT(*) from FTDNA_Tree where treeId=? and personKitNum=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.treeId, obj.personKitNum);
                if (r > 0) return;
                await dbConnection.InsertAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        public async Task<List<FTDNA_Matches>> GetFTDNA_Matches(string resultId1)
        {
            // Matches whose tree, with the fixed URL prefix removed, already exists in DGTree
            // under source 'FTDNA'.
            string query = "select fm.* from FTDNA_Matches fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.resultId1=?";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, resultId1);
            return r;
        }

        public async Task<List<FTDNA_Matches2>> GetFTDNA_Matches2(string eKit1)
        {
            string query = "select fm.* from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1=?";
            List<FTDNA_Matches2> r = await dbConnection.QueryAsync<FTDNA_Matches2>(query, eKit1);
            return r;
        }


        public async Task<List<FTDNA_Matches>> Todo_Chromo(string resultId1)
        {
            // Matches with no segment rows yet, found by a left join and a null check.
            string query = "select fm.* from FTDNA_Matches fm left join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fc.resultId1 is null and fm.resultId1=?";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, resultId1);
            return r;
        }

        public async Task<List<FTDNA_Matches>> Todo_FTDNA_Family(string resultId1)
        {
            string query = "select fm.* from FTDNA_Matches fm where fm.resultId1=?";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, resultId1);
            return r;
        }

        public async Task<bool> FTDNA_HasChromo(FTDNA_Matches rl)
        {
            try
            {
                string query = "select COUNT(fm.*) from FTDNA_Matches fm INNER join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fm.resultId1=? and fm.resultId2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, rl.resultId1, rl.resultId2);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> FTDNA_HasChromo2(FTDNA_Matches2 rl)
        {
            try
            {
                // true when the eKit pair has at least one segment row.
                string query = "select COUNT(*) from FTDNA_Matches2 fm INNER join FTDNA_Chromo2 fc on fm.eKit1 = fc.eKit1 and fm.eKit2 = fc.eKit2 where fm.ekit1=? and fm.ekit2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, rl.eKit1, rl.eKit2);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }
        public async Task<bool> FTDNA_HasICW(FTDNA_Matches2 rl)
        {
            try
            {
                // true when the pair's icw_date is null or 0, meaning ICW has not been run for it.
                string query = "select COUNT(*) from FTDNA_Matches2 fm where (fm.icw_date is null or fm.icw_date=0) and fm.eKit1=? and fm.eKit2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, rl.eKit1, rl.eKit2);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> FTDNA_HasTree(FTDNA_Matches2 rl)
        {
            try
            {
                // true when the pair's tree, with the URL prefix removed, exists in DGTree under
                // source 'FTDNA'.
                string query = "select COUNT(*) from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1=? and fm.eKit2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, rl.eKit1, rl.eKit2);
                return (r > 0);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public async Task<string> GetFTDNAeKitForGuid(string guid)
        {
            string eKit = guid;
            // Maps an id2 to the kit's guid with '%3D%3D' decoded to '=='; for example,
            // "abc%3D%3D" becomes "abc==". When no row is found the input comes back unchanged.
            // This query sits outside the try, so its errors propagate.
            string query = "select replace(guid,'%3D%3D','==') as guid from DNA_Kits where Company = 'FTDNA' and id2 = ? limit 1";
            List<DNA_Kits> r = await dbConnection.QueryAsync<DNA_Kits>(query, guid);
            try
            {
                if (r != null && r.Count > 0)
                {
                    eKit = r[0].guid;
                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
            return eKit;
        }

        public async Task<List<FTDNA_Matches>> GetFTDNAMatchDataForGuid(string guid)
        {
            // guid here is DNA_Kits.id2, and the kit's id3 is what FTDNA_Matches.resultid1 holds.
            string query = "select m.* from FTDNA_Matches m join DNA_Kits k on k.id3 = m.resultid1 where k.id2 = ? and GF_Sync is null order by totalCMf desc";
            List<FTDNA_Matches> r = await dbConnection.QueryAsync<FTDNA_Matches>(query, guid);
            return r;
        }

        public async Task<List<KSMatch>> GetFTDNAMatchDataForGuid_KS(string guid)
        {
            // Matches without segments get a null segment count from the left join, and printf
            // gives cM one decimal.
            string query = "select Id, 0 as TreeCount, printf('%.1f', TotalCM) as SharedCM, strRelationshipRange as CompanyRelationship, familyTreeURL as FamilyTree, note as Notes, 'http://dnapainter.com/tools/sharedcmv4/' || printf('%.1f', totalCM) as CalculatedRelationship,\n" +
                                    "Name as Name, ' ' as Contact, c.ChromosomeCount as NumberofSegments from FTDNA_Matches m left join (select mc.resultid1, mc.resultid2, count(*) as ChromosomeCount from FTDNA_matches mc inner join FTDNA_Chromo cc on mc.resultid1 = cc.resultid1 and mc.resultid2 = cc.resultid2 group by mc.resultid1, mc.resultid2) c on m.resultid1 = c.resultid1 and m.resultid2 = c.resultid2 where m.resultid1 = ? order by totalCM desc";
            List<KSMatch> r = await dbConnection.QueryAsync<KSMatch>(query, guid);
            return r;
        }

        public async Task FTDNAMatchGF_Sync(int id)
        {
            string query = "update FTDNA_Matches set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<FTDNA_ICW>> GetFTDNAICWDataForGuid(string guid)
        {
            // Both ICW ends are turned into eKits through FTDNA_Matches2, with '%3D%3D' decoded to
            // '=='. The kit is found through DNA_Kits.id2 and id3.
            string query = "select distinct i.id, replace(m1.eKit2,'%3D%3D','==') as resultid1, replace(m2.eKit2,'%3D%3D','==') as resultid2 from FTDNA_ICW i\n" +
                                    "                                join FTDNA_Matches2 m1 on m1.eKit2 = i.resultid2\n" +
                                    "                                join FTDNA_Matches2 m2 on m2.eKit2 = i.icw_resultid2\n" +
                                    "                                join DNA_Kits k on k.id3 = i.resultid1\n" +
                                    "                                where k.id2 = ? and i.GF_Sync is null";
            List<FTDNA_ICW> r = await dbConnection.QueryAsync<FTDNA_ICW>(query, guid);
            return r;
        }

        public async Task FTDNAICWGF_Sync(int id)
        {
            string query = "update FTDNA_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task<List<FTDNA_Chromo>> GetFTDNAChromoDataForGuid(string guid)
        {
            // Loads unsynced segments, then the kit's matches and the kit itself. Each segment end
            // is rewritten from a result id to the match's encrypted kit, or to the kit's own
            // guid. k[0] is read whenever segments exist, so an id2 with no FTDNA kit row throws.
            string query = "select c.* from FTDNA_Chromo c join DNA_Kits k on k.id3 = resultid1 or k.id3 = resultid2 where k.id2 = ? and c.GF_Sync is null";
            List<FTDNA_Chromo> r = await dbConnection.QueryAsync<FTDNA_Chromo>(query, guid);
            query = "select m.* from FTDNA_Matches m join DNA_Kits k on k.id3 = m.resultid1 where k.id2 = ?";
            List<FTDNA_Matches> m = await dbConnection.QueryAsync<FTDNA_Matches>(query, guid);
            query = "select id3, replace(guid,'%3D%3D','==') as guid from DNA_Kits where Company = 'FTDNA' and id2 = ?";
            List<DNA_Kits> k = await dbConnection.QueryAsync<DNA_Kits>(query, guid);
            Dictionary<string, string> guidToEkit = new Dictionary<string, string>();
            foreach (FTDNA_Matches match in m)
                if (!guidToEkit.ContainsKey(match.resultId2)) guidToEkit.Add(match.resultId2, match.kitEncrypted);
            for (int i = 0; i < r.Count; i++)
            {
                if (guidToEkit.ContainsKey(r[i].resultId1)) r[i].resultId1 = guidToEkit[r[i].resultId1];
                if (guidToEkit.ContainsKey(r[i].resultId2)) r[i].resultId2 = guidToEkit[r[i].resultId2];
                if (r[i].resultId1 == k[0].id3) r[i].resultId1 = k[0].guid;
                if (r[i].resultId2 == k[0].id3) r[i].resultId2 = k[0].guid;
            }
            return r;
        }
        public async Task FTDNAChromoGF_Sync(int id)
        {
            string query = "update FTDNA_Chromo set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(query);
        }

        public async Task FTDNAClearChromosome(string guid)
        {
            // Only segments stored with this kit as eKit1 are removed.
            await dbConnection.ExecuteAsync("delete from FTDNA_Chromo2 where eKit1 = ?", guid);
        }

        public async Task FTDNAClearICW(string guid)
        {
            await dbConnection.ExecuteAsync("update FTDNA_Matches2 set icw_date=null where ekit1 = ?", guid);
        }

        public async Task FTDNAClearTrees(string guid)
        {
            // Individuals go first because they are found through DGTree ids that the next
            // statement deletes. The FTDNA_Tree rows are found through the matches' eKit2.
            await dbConnection.ExecuteAsync("delete from DGIndividual where treeid in (select id from DGTree where treeurl in (select familytreeurl from FTDNA_Matches2 where ekit1 = ?))", guid);
            await dbConnection.ExecuteAsync("delete from DGTree where treeurl in (select familytreeurl from FTDNA_Matches2 where ekit1 = ?)", guid);
            await dbConnection.ExecuteAsync("delete from FTDNA_Tree where personKitNum in (select ekit2 from FTDNA_Matches2 where ekit1 = ?)", guid);
        }


        public async Task<List<MeAnd23W_Relatives>> GetRelativeData()
        {
            string query = "select * from MeAnd23W_Relatives";
            List<MeAnd23W_Relatives> r = await dbConnection.QueryAsync<MeAnd23W_Relatives>(query);
            return r;
        }

        public async Task ClearFIAErrors()
        {
            // Removes only rows whose Chromosome text is 'ERROR2'.
            await dbConnection.ExecuteAsync("delete from MeAnd23W_FIANew where Chromosome = 'ERROR2'");
        }

        public async Task<List<MeAnd23W_Relatives>> GetM23Relatives(string psid)
        {
            try
            {
                string query = "select * from MeAnd23W_Relatives where psid=?";
                List<MeAnd23W_Relatives> r = await dbConnection.QueryAsync<MeAnd23W_Relatives>(query, psid);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<MeAnd23W_Relatives>();
            }
        }

        public async Task<List<MeAnd23W_Triag>> GetM23Triag(string psid)
        {
            return await dbConnection.QueryAsync<MeAnd23W_Triag>("select * from MeAnd23W_Triag where psid = ?", psid);
        }

        public async Task M23ClearChromosome(string psid)
        {
            await dbConnection.ExecuteAsync("delete from MeAnd23W_FIANew where ShareID1 = ?", psid);
        }

        public async Task M23ClearICW(string psid)
        {
            await dbConnection.ExecuteAsync("delete from MeAnd23W_ICW where id1 in (select ehid from MeAnd23W_Relatives where psid = ?)", psid);
            await dbConnection.ExecuteAsync("update MeAnd23W_Relatives set icw_date = null where psid = ?", psid);
        }

        public async Task M23ClearTriag(string psid)
        {
            await dbConnection.ExecuteAsync("delete from MeAnd23W_Triag where psid = ?", psid);
        }

        public async Task AddKit(MeAnd23W_Kit obj)
        {
            string strPassword = obj.password.Replace("\"", string.Empty);
            string strName = obj.username.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from MeAnd23W_Kit where username=? and password=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strName, strPassword);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddRelativeItem(MeAnd23W_Relatives obj)
        {
            // Sex and Name are read before the try, so a null in either throws to the caller. An
            // existing relative is left as it is; M23UpdateRelative is the way to change it.
            string strSex = obj.Sex.Replace("\"", string.Empty);
            string strName = obj.Name.Replace("\"", string.Empty);

			try
			{
				string query = "select COUNT(*) from MeAnd23W_Relatives where ehid=? and psid=? limit 1";
				int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.ehid, obj.psid);
				if (r > 0) return;
			}
			catch(System.OperationCanceledException)
			{
				throw;
			}
			catch
			{
			}

			obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task M23UpdateRelative(MeAnd23W_Relatives obj)
        {
            try
            {
                await dbConnection.UpdateAsync(obj);
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
		}

        public async Task AddM23ICW(MeAnd23W_ICW obj)
        {
			try
			{
				string query = "select COUNT(*) from MeAnd23W_ICW where id1=? and id2=? limit 1";
				int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.id1, obj.id2);
				if (r > 0) return;
			}
			catch(System.OperationCanceledException)
			{
				throw;
			}
			catch
			{
			}

			await dbConnection.InsertAsync(obj);
        }

        public async Task AddM23Triag(MeAnd23W_Triag obj)
        {
            try
            {
                string query = "select COUNT(*) from MeAnd23W_Triag where psid=? and id1=? and id2=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.psid, obj.id1, obj.id2);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }

            await dbConnection.InsertAsync(obj);
        }

        public async Task<List<MeAnd23W_Matches>> GetMatchData()
        {
            string query = "select * from MeAnd23W_Matches";
            List<MeAnd23W_Matches> r = await dbConnection.QueryAsync<MeAnd23W_Matches>(query);
            return r;
        }

        public async Task AddMatchItem(MeAnd23W_Matches obj)
        {
            string strName = obj.Name.Replace("\"", string.Empty);
            try
            {
                // Matches are deduplicated by Name alone, with double quotes removed for the
                // check.
                string query = "select COUNT(*) from MeAnd23W_Matches where Name=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, strName);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }


            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task<List<MeAnd23W_Shares>> Todo_FIA(string psid, string shareId, bool quick)
        {
            string query;
            object[] args;
			if (quick)
			{
				// The quick mode lists pairs of sharing relatives of one profile whose segments
				// lie on the same chromosome and overlap, where the start or end of f2 falls
				// inside f's range. For example, f 100 to 500 and f2 400 to 900 qualify. The final
				// left join keeps only pairs with no segment data between them yet.
				query = "select distinct r.psid, f.shareid as psid,f2.shareid as guid\n" +
                            "from meand23w_relatives r\n" +
                            "INNER join meand23w_fianew f on r.ehid = f.shareid and f.shareid1 = r.psid\n" +
                            "INNER JOIN  meand23w_relatives r2 on r2.psid = r.psid and r.ehid<> r2.ehid and r2.sharingstatus <> 'NONE'\n" +
                            "INNER join meand23w_fianew f2 on r2.ehid = f2.shareid and f2.shareid1 = r2.psid\n" +
                                "and f.chromosome = f2.chromosome\n" +
                                "and f.shareid<> f2.shareid\n" +
                                "and ( (cast(f2.startpoint as integer) >=cast(f.startpoint as integer)\n" +
                                        "and cast(f2.startpoint as integer) <= cast(f.endpoint as integer))\n" +
                                "or    (cast(f2.endpoint as integer) >= cast(f.startpoint as integer)\n" +
                                        "and cast(f2.endpoint as integer) <= cast(f.endpoint as integer)))\n" +
                            "LEFT JOIN meand23W_fianew d on f.shareid = d.shareid1 and f2.shareid=d.shareid\n" +
                            "where r.psid = ? and d.id is null and r.sharingstatus <> 'NONE'";
                args = new object[] { psid };
            }
			else
			{
                // The full mode lists shares of the profile, other than shareId, that have no
                // segment rows against shareId. ?1 and ?2 are each bound once and used twice, and
                // rows are ordered by the relative's DNAShared.
                query = "select s.id, ?1 as psid, s.guid, s.name, s.source, s.created_date from MeAnd23W_Shares s left join MeAnd23W_FIANew f on s.guid = f.ShareId1 and f.shareId=?2 left join MeAnd23W_Relatives m on m.ehid = s.guid and s.psid=m.psid where s.psid=?1 and s.guid <> ?2 and f.shareId1 is null order by DNAShared desc";
                args = new object[] { psid, shareId };
            }
			List<MeAnd23W_Shares> r = await dbConnection.QueryAsync<MeAnd23W_Shares>(query, args);
            return r;
        }

        public async Task<bool> Todo_FIA(string human1, string human2)
        {
            string query = "select COUNT(*) from MeAnd23W_FIANew f where f.shareID1=? and f.ShareID = ?";
            int r = await dbConnection.ExecuteScalarAsync<int>(query, human1, human2);

            return (r > 0);
        }
        public async Task<bool> Todo_MEICW(string psid, string ehid)
        {
            // true when the relative has no icw_date yet. Update_MEICW sets it and M23ClearICW
            // clears it.
            string query = "select COUNT(*) from meand23w_relatives r where r.psid=? and r.ehid = ? and icw_date is null";
            int r = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return (r > 0);
        }

        public async Task<bool> Todo_MEChromo(string psid, string ehid)
        {
            string query = "select COUNT(*) from MeAnd23W_FIANew f where f.shareID1=? and f.ShareID = ?";
            int r = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return (r == 0);
        }
        public async Task Update_MEICW(string psid, string ehid)
        {
            await dbConnection.ExecuteAsync("update meand23w_relatives set icw_date=date('now') where psid=? and ehid = ?", psid, ehid);
        }

        public async Task AddProfileItem(MeAnd23W_Profiles obj)
        {
            try
            {
                string query = "select COUNT(*) from MeAnd23W_Profiles where guid=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.guid);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }


            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddShareItem(MeAnd23W_Shares obj)
        {
            try
            {
                string query = "select COUNT(*) from MeAnd23W_Shares where guid=? and psid=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.guid, obj.psid);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }
            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddHaploItem(MeAnd23W_Haplo obj)
        {
            try
            {
                // Id is passed as text, and SQLite's affinity lets it match the numeric column.
                string query = "select COUNT(*) from MeAnd23W_Haplo where Id=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.Id.ToString());
                if (r > 0) return;

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddFIAItem(MeAnd23W_FIANew obj)
        {
            try
            {
                // A segment is keyed on both share ids, chromosome and StartPoint.
                string query = "select COUNT(*) from MeAnd23W_FIANew where ShareID=? and ShareID1=? and chromosome=? and StartPoint=? limit 1";
                int r = await dbConnection.ExecuteScalarAsync<int>(query, obj.ShareID, obj.ShareID1, obj.Chromosome, obj.StartPoint);
                if (r > 0) return;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing
            }

            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task<List<DNA_Schedule>> LoadSchedules()
        {
            try
            {

                string query = "select * from DNA_Schedule";

                List<DNA_Schedule> r = await dbConnection.QueryAsync<DNA_Schedule>(query);

                return r;
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<DNA_Schedule>();
            }
        }

        // gather history
        public async Task InsertGatherHistory(Gather_History obj)
        {
            await dbConnection.InsertAsync(obj);
        }

        // update last request date
        public async Task UpdateGatherHistory(Gather_History obj)
        {
            // InsertOrReplace goes by primary key, so an object with an existing Id overwrites
            // that row.
            await dbConnection.InsertOrReplaceAsync(obj);
        }

        public async Task<List<Gather_History>> LoadGatherHistory() 
        {
            try
            {
                string query = "select * from Gather_History order by requestDate desc";
                List<Gather_History> r = await dbConnection.QueryAsync<Gather_History>(query);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<Gather_History>();
            }
        }

        public async Task<List<Gather_History_Summary>> LoadGatherHistorySummary()
        {
            try
            {
                // One row per kit. The minimum counts 0 as 9999 so zero placeholders never win;
                // values 0, 7 and 12 give MinCM 7, and all zeros give 9999.
                string query = "select company, kitIdentifier, kitDescription, userID, "+
                                "max(requestDate) as LastRequestDate, "+
                                "max(metricMaxCM) as MaxCM, "+
                                "min(case when metricMinCM = 0 then 9999 else metricMinCM end) as MinCM, "+
                                "max(metricMatchCount) as MatchCount, "+
                                "max(metricICWCount) as ICWCount, "+
                                "max(metricChromoCount) as ChromoCount, "+
                                "max(metricTreeCount) as TreeCount from Gather_History group by company, kitIdentifier, kitDescription, userID";
                List<Gather_History_Summary> r = await dbConnection.QueryAsync<Gather_History_Summary>(query);
                return r;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<Gather_History_Summary>();
            }
        }

        // calculate CM statistics
        public async Task FinalizeGatherHistory(Gather_History obj)
        {
            // Aggregate queries always return one row, so r[0] exists even for a kit with no
            // matches. The min and max are then null.
            string query = string.Empty;
            switch (obj.company)
            {
                case "Ancestry":
                    query = "select min(sharedcentimorgans) as metricMinCM, max(sharedcentimorgans) as metricMaxCM, count(*) as metricMatchCount from Ancestry_matchGroups where testguid = ?";
                    List<Gather_History> r = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricMinCM = r[0].metricMinCM;
                    obj.metricMaxCM = r[0].metricMaxCM;
                    obj.metricMatchCount = r[0].metricMatchCount;

                    // Counts tree rows across all of the test's matches, not the number of trees.
                    query = "select count(*) as metricTreeCount from Ancestry_matchGroups g join Ancestry_matchTrees t on t.matchid = g.matchguid where testguid = ?";
                    r = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricTreeCount = r[0].metricTreeCount;

                    query = "select count(*) as metricICWCount from Ancestry_ICW i join Ancestry_matchGroups g on i.matchid = g.matchguid where g.testguid = ?";
                    r = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricICWCount = r[0].metricICWCount;
                    break;
                case "23andMe":
                    break;
                case "FTDNA":
                        break;
                case "MyHeritage":
                    query = "select min(cast(totalCM as real)) as metricMinCM, max(cast(totalCM as real)) as metricMaxCM, count(*) as metricMatchCount, " +
                        "(select count(*) from MH_ICW i join MH_Match g on i.id1 = g.matchid where g.testid = ?1) as metricICWCount, " +
                        "(select count(*) from MH_Chromo where guid1 = ?1) as metricChromoCount, " +
                        "(select count(*) from MH_Tree t join MH_Match g on t.treeurl = g.tree_url where g.testid = ?1) as metricTreeCount from MH_Match where testid = ?1";
                    // The kit id is turned into the stored testid form by replacing 'dnakit-' with
                    // 'D-'; for example, "dnakit-X1" becomes "D-X1". ?1 binds that one value in
                    // all four places.
                    r = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier.Replace("dnakit-", "D-"));
                    obj.metricMinCM = r[0].metricMinCM;
                    obj.metricMaxCM = r[0].metricMaxCM;
                    obj.metricMatchCount = r[0].metricMatchCount;
                    obj.metricICWCount = r[0].metricICWCount;
                    obj.metricChromoCount = r[0].metricChromoCount;
                    obj.metricTreeCount = r[0].metricTreeCount;
                    break;
                case "GEDmatch":
                        break;
            }



            // Only Ancestry and MyHeritage metrics are computed. For other companies the object is
            // saved as passed in.
            await dbConnection.UpdateAsync(obj);
        }

        // store update time and rules
        public async Task UpdateSchedule(DNA_Schedule obj)
        {
            // Insert or replace by primary key, so saving a schedule twice keeps one row.
            await dbConnection.InsertOrReplaceAsync(obj);
        }

        public async Task<List<KSKit>> KSLoadKits()
        {
            try
            {
                // A UNION of per-kit summaries for three sources. ICWCount and ChromosomeCount are
                // fixed at 0 where a source has no figure. The FTDNA branch sums per-tree counts
                // joined to each match, and the MyHeritage branch finds the kit name by rewriting
                // DNA_Kits.guid's 'dnakit-' to 'D-'.
                string query = "select 'Ancestry' as Company, p.name as KitName, m.testguid as kitIdentifier, count(distinct t.Surname) as SurnameCount, count(distinct m.matchtreeId) as TreeCount " +
                                        ", count(distinct m.matchguid) as MatchCount, i.ICWCount, 0 as ChromosomeCount\n" +
                                        "from Ancestry_profiles p\n" +
                                        "inner join Ancestry_matchGroups m on p.guid = m.testguid\n" +
                                        "left join Ancestry_matchTrees t on t.matchid = m.matchGuid\n" +
                                        "left join (select m2.testguid, count(*) as ICWCount from Ancestry_ICW i inner join Ancestry_matchGroups m2 on m2.matchguid = i.icwid\n" +
                                        "inner join Ancestry_matchGroups m on m.matchguid = i.matchid and m.testguid = m2.testguid\n" +
                                        "group by m2.testguid) i on i.testguid = m.testguid\n" +
                                        "group by m.testguid\n" +
                                        "UNION\n" +
                                        "select 'FTDNA' as Company, k.name as KitName,  m.resultId1 as kitIdentifier, sum(SurnameCount) as SurnameCount, sum(TreeCount) as TreeCount, count(distinct m.id) as MatchCount, \n" +
                                        "0 as ICWCount, sum(ChromosomeCount) as ChromosomeCount\n" +
                                        "from FTDNA_Matches m\n" +
                                        "left join DNA_Kits k on k.id3=m.resultid1\n" +
                                        "LEFT join (select dt.treeid, count(distinct di.id) as AncestorCount, count(distinct dt.id) as TreeCount, count(distinct surname) as SurnameCount " +
                                        " from DGIndividual di INNER JOIN DGTree dt on dt.id = di.treeid and dt.source='FTDNA' where di.source='FTDNA' and ifnull(surname, ' ') > ' ' group by dt.treeid) t on replace(m.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','') = t.treeid\n" +
                                        "left join (select mc.resultid1, mc.resultid2, count(*) as ChromosomeCount from FTDNA_matches mc inner join FTDNA_Chromo cc on mc.resultid1 = cc.resultid1 and mc.resultid2 = cc.resultid2 group by mc.resultid1, mc.resultid2) c on m.resultid1 = c.resultid1 and m.resultid2 = c.resultid2\n" +
                                        "group by m.resultId1\n" +
                                        "UNION\n" +
                                        "select 'MyHeritage' as Company, k.name as KitName, m.testid as kitIdentifier, count(distinct a.surname) as SurnameCount, count(distinct t.id) as TreeCount, count(distinct m.matchid) as MatchCount, 0 as ICWCount, 0 as ChromosomeCount\n" +
                                        "From MH_Match m\n" +
                                        "left join DNA_Kits k on m.testid=replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'\n" +
                                        "LEFT JOIN MH_Tree t on m.tree_url=t.treeurl\n" +
                                        "LEFT join MH_Ancestors a  on t.id=a.treeid\n" +
                                        "group by m.testid\n" +
                "";
                List<KSKit> rKits = await dbConnection.QueryAsync<KSKit>(query);
                return rKits;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<KSKit>();
            }
        }
        public async Task<List<KSSurname>> KSLoadSurnames(string Company, string KitIdentifier)
        {
            string query;
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        // Groups by upper-case surname but returns one stored spelling. The FTDNA
                        // and MyHeritage cases return the upper-case form. Unknown companies fall
                        // through to an empty list.
                        query = "select t.Surname, count(distinct upper(t.Given)) as NameCount, count(distinct m.matchTreeId) as TreeCount " +
                                        " from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where ifnull(t.Surname, ' ') > ' ' and m.testguid = ? group by upper(t.Surname)";
                        return await dbConnection.QueryAsync<KSSurname>(query, KitIdentifier);
                    case "FTDNA":
                        query = "select upper(i.surname) as Surname, count(distinct t.id) as TreeCount, count(distinct given) as NameCount\n" +
                                "from DGTree t\n" +
                                "inner join DGIndividual i on i.treeid= t.id\n" +
                                "inner join FTDNA_Matches m on t.matchid = m.kitEncrypted\n" +
                                "where ifnull(i.surname, ' ') > ' ' and m.resultId1= ? group by upper(i.surname)";
                        return await dbConnection.QueryAsync<KSSurname>(query, KitIdentifier);
                    case "MyHeritage":
                        query = "select upper(t.Surname) as Surname, count(distinct t.TreeId) as TreeCount, count(distinct t.given) as NameCount From MH_Ancestors t join MH_Match m on m.matchid = t.matchid where ifnull(t.Surname, ' ') > ' ' and m.testid = ? group by upper(t.Surname)";
                        return await dbConnection.QueryAsync<KSSurname>(query, KitIdentifier);
                }
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing to do
            }
            return new List<KSSurname>();
        }
        public async Task<List<KSName>> KSLoadNames(string Company, string KitIdentifier, string Surname)
        {
            string query;
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        // The surname argument is uppercased to compare with upper(Surname).
                        // Ancestry groups names after removing periods and apostrophes, together
                        // with both dates.
                        query = "select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.birthdt1 as BirthDT, t.DeathDate as DeathDT, t.Given as Name, t.Surname, " +
                            "count(distinct m.matchTreeId) as TreeCount, min(m.matchTreeId) as TreeLink " +
                            "from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = ? and upper(t.Surname) = ? " +
                            "group by replace(upper(t.Given),'.',''), replace(upper(t.Surname),'''',''), t.BirthDate, t.DeathDate";
                        return await dbConnection.QueryAsync<KSName>(query, KitIdentifier, Surname.ToUpper());
                    case "FTDNA":
                        // The dates are joined from year, month and day parts with '-'. If any
                        // part is null, the whole date is null, because || with null gives null.
                        query = "select person_birthYear || '-' || person_birthMonth || '-' || person_birthDay as BirthDate, person_deathYear || '-' || person_deathMonth || '-' || person_deathDay  as DeathDate, t.person_firstname as Name, t.person_lastname as Surname, " +
                            "count(distinct treeId) as TreeCount, 'https://www.familytreedna.com/my/family-tree/Share?k=' || min(personKitNum) as TreeLink from FTDNA_Tree t inner join FTDNA_Matches m on replace(m.kitEncrypted,'%3D%3D','==') = replace(t.personKitNum,'%3D%3D','==') where m.resultId1= ? " +
                            "and upper(person_lastname) = ?  group by t.person_firstname, t.person_lastname";
                        return await dbConnection.QueryAsync<KSName>(query, KitIdentifier, Surname.ToUpper());
                    case "MyHeritage":
                        query = "select a.BirthDate, a.DeathDate, a.Given as Name, a.Surname, " +
                            "count(distinct a.TreeId) as TreeCount, min(t.treeurl) as TreeLink From MH_Ancestors a join MH_Match m on m.matchid = a.matchid join MH_Tree t on t.Id = a.TreeId where m.testid = ? " +
                            "and upper(a.Surname) = ? group by a.Given";
                        return await dbConnection.QueryAsync<KSName>(query, KitIdentifier, Surname.ToUpper());
                }
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing to do
            }
            return new List<KSName>();
        }
        public async Task<List<KSName>> KSLoadAncestors(string Company, string KitIdentifier)
        {
            string query;
            try
            {
                switch (Company)
                {
                    case "Ancestry":
                        // Only the "Ancestry" case exists; any other company gets an empty list.
                        query = "select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.Given as Name, t.Surname, count(distinct m.matchTreeId) as TreeCount, min(m.matchTreeId) as TreeLink" +
                                   " from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = ? group by t.Given, t.Surname, t.BirthDate, t.DeathDate, t.BirthPlace, t.DeathPlace";
                        return await dbConnection.QueryAsync<KSName>(query, KitIdentifier);
                }

            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing to do
            }
            return new List<KSName>();
        }

        public async Task<List<KSTree>> KSLoadTrees(string Company, string KitIdentifier, KSName ksName)
        {
            try
            {
                // Null KSName fields become empty strings. The FTDNA and MyHeritage cases filter
                // only by surname and given name and ignore the dates.
                string birthdate = string.Empty;
                string deathdate = string.Empty;
                string given = string.Empty;
                string surname = string.Empty;

                if (ksName != null)
                {
                    if (ksName.BirthDate != null) birthdate = ksName.BirthDate;
                    if (ksName.DeathDate != null) deathdate = ksName.DeathDate;
                    if (ksName.Name != null) given = ksName.Name;
                    if (ksName.Surname != null) surname = ksName.Surname;
                }
                string query;
                switch (Company)
                {
                    case "Ancestry":
                        // Exact matches on all four fields are required. The birth and death date
                        // filters must equal the stored text, and an empty string matches empty
                        // or missing values.
                        query = "select printf('%.1f', sharedCentimorgans) as cM, 'Ancestor: ' || ifnull(t.Given, ' ') || ' ' || ifnull(t.Surname, ' ') as TreeName, " +
                                        "'Match: ' || ifnull(matchTestDisplayName, ' ') as MatchName, count(distinct t.Id) as NodeCount, " +
                                        "'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || m.matchGuid as MatchLink, m.matchTreeId as TreeLink from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid " +
                                        "where m.testguid = ? and t.Surname = ? and t.Given = ? and ifnull(t.Birthdate,'') = ? and ifnull(t.Deathdate,'') = ? group by m.matchTreeId, testGuid, matchGuid order by count(distinct t.Id) desc";
                        return await dbConnection.QueryAsync<KSTree>(query, KitIdentifier, surname, given, birthdate, deathdate);
                    case "FTDNA":
                        query = "select m.totalCM as cM, 'Ancestor: ' || ifnull(t.person_firstname, ' ') || ' ' || ifnull(t.person_lastname, ' ') as TreeName, 'Match: ' || ifnull(m.name, ' ') as MatchName, count(distinct t.Id) as NodeCount, 'https://www.familytreedna.com/my/family-tree/Share?k=' || personKitNum as " +
                                        "TreeLink, '' as MatchLink from FTDNA_Tree t inner join FTDNA_Matches m on replace(m.kitEncrypted,'%3D%3D','==') = replace(t.personKitNum,'%3D%3D','==') where m.resultId1= ? and person_lastname = ? and person_firstname = ? group by personKitNum order by count(distinct t.Id) desc";
                        return await dbConnection.QueryAsync<KSTree>(query, KitIdentifier, surname, given);
                    case "MyHeritage":
                        query = "select m.totalCM as cM, 'Ancestor: ' || ifnull(a.Given, ' ') || ' ' || ifnull(a.Surname, ' ') as TreeName, 'Match: ' || ifnull(name, ' ') as MatchName, count(distinct a.Id) as NodeCount, " +
                            "'https://www.myheritage.com/dna/match/' || replace(guid, 'dnamatch-', '') as MatchLink, t.treeurl as TreeLink From MH_Ancestors a " +
                            "join MH_Match m on m.matchid = a.matchid join MH_Tree t on t.Id = a.TreeId where m.testid = ? and a.Surname = ? and a.Given = ? group by t.treeurl order by count(distinct a.Id) desc";
                        return await dbConnection.QueryAsync<KSTree>(query, KitIdentifier, surname, given);
                }
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                //nothing to do
            }
            return new List<KSTree>();
        }
        public async Task GetAncestrySyncingData()
        {
        }

		public void ClearMeAnd23Data()
		{

		}

		public void ClearFTDNAData()
		{

		}

		public async Task GetFTDNASyncingData()
        {
        }

        private async Task UpdateProgress(CancellationToken token, IProgress<int> progressReport, int cnt, int total, string Status)
        {
            // Cancellation is checked before reporting. Progress is on a 0 to 1000 scale; for
            // example, 25 of 200 reports 125. total must be above zero, or the division gives a
            // non-finite value.
            token.ThrowIfCancellationRequested();
            int done = (int)(1000d * cnt / total);
            progressReport.Report(done);
            await Task.Yield();
        }

		/// <summary>
		/// Writes the rows of a query to a CSV file, one column per property of T
		/// </summary>
		/// <returns></returns>
		public async Task ExportToCSVfile<T>(string fileOut, string sqlQuery, CancellationToken token) where T : new()
        {
            // The header comes from T's declared properties, while each row's values come from its
            // runtime properties. The columns line up only when both list the same properties in
            // the same order.
            TypeInfo ti = typeof(T).GetTypeInfo();

            try
            {
                // Reopens the connection before exporting, and the finally block closes it when
                // done.
                await ResetDB();
                // FileMode.Create overwrites an existing file. The StreamWriter owns the stream
                // and disposes it.
                FileStream strm = new FileStream(fileOut, FileMode.Create);
                using (StreamWriter sw = new StreamWriter(strm, System.Text.Encoding.UTF8))
                {
                    IEnumerable<PropertyInfo> pList = ti.DeclaredProperties;
                    bool writeComma = false;
                    foreach (PropertyInfo pi in pList)
                    {
                        if (writeComma) sw.Write(",");
                        // A property named pprivate is written as the column header "private".
                        if (pi.Name == "pprivate") sw.Write("private");
                        else sw.Write(pi.Name);
                        writeComma = true;
                    }
                    sw.WriteLine();

                    dynamic rst = await dbConnection.DeferredQueryAsync<T>(sqlQuery);
                    foreach (T row in rst)
                    {
                        // Cancellation is checked for every row, and the yield lets other work run
                        // between rows.
                        token.ThrowIfCancellationRequested();
                        await Task.Yield();
                        writeComma = false;
                        foreach (PropertyInfo property in row.GetType().GetRuntimeProperties())
                        {
                            object o = property.GetValue(row);
                            if (writeComma) sw.Write(",");
                            if (o != null)
                            {
                                // Values containing a comma are wrapped in double quotes. Every
                                // value loses its double quotes and has CR and LF replaced by
                                // spaces, so each record stays on one line; for example, Smith,
                                // John "Jack" becomes "Smith, John Jack".
                                string strVal = o.ToString();
                                if (strVal.Contains(','))
                                    sw.Write("\"" + strVal.Replace("\"", "").Replace("\r", " ").Replace("\n", " ") + "\"");
                                else
                                    sw.Write(strVal.Replace("\"", "").Replace("\r", " ").Replace("\n", " "));
                            }
                            else
                            {
                                // A null value gives an empty field between the commas.
                                sw.Write(string.Empty);
                            }
                            writeComma = true;
                        }
                        sw.WriteLine();
                    }

                }
            }
            catch(System.OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
				try
				{
                    // Closes the connection even after a successful export, and ignores errors
                    // from the close.
                    await dbConnection.CloseAsync();
				}
				catch
				{
                    //nothing

				}
            }
        }

        public async Task<List<Ancestry_Kit>> SPAncKit()
        {
            // The SP methods read whole tables with no try, so every error reaches the caller.
            string query = "select * from Ancestry_Kit";
            return await dbConnection.QueryAsync<Ancestry_Kit>(query);
        }
        public async Task<List<Ancestry_Profiles>> SPAncProfiles()
        {
            string query = "select * from Ancestry_Profiles";
            return await dbConnection.QueryAsync<Ancestry_Profiles>(query);
        }
        public async Task<List<Ancestry_ICW>> SPAncICW()
        {
            string query = "select * from Ancestry_ICW";
            return await dbConnection.QueryAsync<Ancestry_ICW>(query);
        }
        public async Task<List<Ancestry_matchDetail>> SPAncDetail()
        {
            string query = "select * from Ancestry_matchDetail";
            return await dbConnection.QueryAsync<Ancestry_matchDetail>(query);
        }
        public async Task<List<Ancestry_matchEthnicity>> SPAncEthnicity()
        {
            string query = "select * from Ancestry_matchEthnicity";
            return await dbConnection.QueryAsync<Ancestry_matchEthnicity>(query);
        }
        public async Task<List<Ancestry_matchGroups>> SPAncGroups()
        {
            string query = "select * from Ancestry_matchGroups";
            return await dbConnection.QueryAsync<Ancestry_matchGroups>(query);
        }
        public async Task<List<Ancestry_matchTrees>> SPAncTrees()
        {
            string query = "select * from Ancestry_matchTrees";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(query);
        }

        public async Task<List<DNA_Kits>> SPFTDNADNAKit()
        {
            // This company filter compares exact text, unlike GetKits, which compares in upper
            // case.
            string query = "select * from DNA_Kits where company = 'FTDNA'";
            return await dbConnection.QueryAsync<DNA_Kits>(query);
        }
        public async Task<List<FTDNA_Kit>> SPFTDNAKit()
        {
            string query = "select * from FTDNA_Kit";
            return await dbConnection.QueryAsync<FTDNA_Kit>(query);
        }
        public async Task<List<FTDNA_Chromo>> SPFTDNAChromo()
        {
            string query = "select * from FTDNA_Chromo";
            return await dbConnection.QueryAsync<FTDNA_Chromo>(query);
        }
        public async Task<List<FTDNA_Matches>> SPFTDNAMatch()
        {
            string query = "select * from FTDNA_Matches";
            return await dbConnection.QueryAsync<FTDNA_Matches>(query);
        }
        public async Task<List<FTDNA_Tree>> SPFTDNATree()
        {
            string query = "select * from FTDNA_Tree";
            return await dbConnection.QueryAsync<FTDNA_Tree>(query);
        }
        public async Task<List<FTDNA_ICW>> SPFTDNAICW()
        {
            string query = "select * from FTDNA_ICW";
            return await dbConnection.QueryAsync<FTDNA_ICW>(query);
        }
        public async Task<List<MeAnd23W_Kit>> SP23Kit()
        {
            string query = "select * from MeAnd23W_Kit";
            return await dbConnection.QueryAsync<MeAnd23W_Kit>(query);
        }
        public async Task<List<DNA_Kits>> SP23DNAKit()
        {
            string query = "select * from DNA_Kits where company = '23andMe'";
            return await dbConnection.QueryAsync<DNA_Kits>(query);
        }
        public async Task<List<MeAnd23W_Matches>> SP23Match()
        {
            string query = "select * from MeAnd23W_Matches";
            return await dbConnection.QueryAsync<MeAnd23W_Matches>(query);
        }
        public async Task<List<MeAnd23W_Profiles>> SP23Profile()
        {
            string query = "select * from MeAnd23W_Profiles";
            return await dbConnection.QueryAsync<MeAnd23W_Profiles>(query);
        }
        public async Task<List<MeAnd23W_Relatives>> SP23Relative()
        {
            string query = "select * from MeAnd23W_Relatives";
            return await dbConnection.QueryAsync<MeAnd23W_Relatives>(query);
        }
        public async Task<List<MeAnd23W_Shares>> SP23Share()
        {
            string query = "select * from MeAnd23W_Shares";
            return await dbConnection.QueryAsync<MeAnd23W_Shares>(query);
        }
        public async Task<List<MeAnd23W_Haplo>> SP23Haplo()
        {
            string query = "select * from MeAnd23W_Haplo";
            return await dbConnection.QueryAsync<MeAnd23W_Haplo>(query);
        }
        public async Task<List<MeAnd23W_FIANew>> SP23FIA()
        {
            string query = "select * from MeAnd23W_FIANew";
            return await dbConnection.QueryAsync<MeAnd23W_FIANew>(query);
        }
        public async Task<List<GM_Kit>> SPGMKit()
        {
            string query = "select * from GM_Kit";
            return await dbConnection.QueryAsync<GM_Kit>(query);
        }
        public async Task<List<DNA_Kits>> SPGMDNAKit()
        {
            string query = "select * from DNA_Kits where company = 'GEDmatch'";
            return await dbConnection.QueryAsync<DNA_Kits>(query);
        }
        public async Task<List<GM_Match>> SPGMMatch()
        {
            string query = "select * from GM_Match";
            return await dbConnection.QueryAsync<GM_Match>(query);
        }
        public async Task<List<GM_ICW>> SPGMICW()
        {
            string query = "select * from GM_ICW";
            return await dbConnection.QueryAsync<GM_ICW>(query);
        }
        public async Task<List<GM_Segment>> SPGMChromo()
        {
            string query = "select * from GM_Segment";
            return await dbConnection.QueryAsync<GM_Segment>(query);
        }
        public async Task<List<DNA_Kits>> SPMHDNAKit()
        {
            string query = "select * from DNA_Kits where company = 'MyHeritage'";
            return await dbConnection.QueryAsync<DNA_Kits>(query);
        }
        public async Task<List<MH_Match>> SPMHMatch()
        {
            string query = "select * from MH_Match";
            return await dbConnection.QueryAsync<MH_Match>(query);
        }
        public async Task<List<MH_ICW>> SPMHICW()
        {
            string query = "select * from MH_ICW";
            return await dbConnection.QueryAsync<MH_ICW>(query);
        }
        public async Task<List<MH_Chromo>> SPMHChromo()
        {
            string query = "select * from MH_Chromo";
            return await dbConnection.QueryAsync<MH_Chromo>(query);
        }
        public async Task<List<MH_Ancestors>> SPMHAncestors()
        {
            string query = "select * from MH_Ancestors";
            return await dbConnection.QueryAsync<MH_Ancestors>(query);
        }
        public async Task<List<MH_Tree>> SPMHTree()
        {
            string query = "select * from MH_Tree";
            return await dbConnection.QueryAsync<MH_Tree>(query);
        }
        public async Task<List<MH_Triangulate>> SPMHTriangulate()
        {
            string query = "select * from MH_Triangulate";
            return await dbConnection.QueryAsync<MH_Triangulate>(query);
        }
    }
}
