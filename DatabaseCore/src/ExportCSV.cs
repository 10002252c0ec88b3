/*
 * Writes the rows of one SQL query against a SQLite database file to a comma-separated text file.
 * The constructor stores the directory and builds an unopened connection and a reusable command.
 * Each export opens the connection, reads the query's results, writes a header from the reader's
 * schema and then one line per row, and closes the connection in a finally block so later exports
 * can open it again.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace DatabaseCore
{
    public class ExportCSV
    {
        private SQLiteConnection dbConnection;
        private SQLiteCommand sqlCmd;

        public string ExportDir { get; set; }

        /// <summary>
        /// ExportDir must be set before InitDB runs, because InitDB combines it with the database
        /// name.
        /// </summary>
        public ExportCSV(string exportdir, string dbName)
        {
            ExportDir = exportdir;
            InitDB(dbName);
        }

        public void InitDB(string dbName)
        {
            try
            {   
                string dbfilepath = System.IO.Path.Combine(ExportDir, dbName);
                dbfilepath = dbfilepath.Replace("file://", "");
                dbConnection = new SQLiteConnection("Data Source=" + dbfilepath + ";Version=3;");
                
                if (dbConnection == null)
                    throw new Exception("Cannot open database.");

                // The command is bound to this connection and reused; ExportToCSVfile only
                // replaces its CommandText.
                sqlCmd = new SQLiteCommand(dbConnection);
            }
            catch (Exception)
            {
            }
        }

        public void ExportToCSVfile(string fileOut, string sqlQuery)
        {
            string delimiter = ",";
            try
            {      
                dbConnection.Open();

                sqlCmd.CommandText = sqlQuery;
                using var reader = sqlCmd.ExecuteReader();
                DataTable schemaTable = reader.GetSchemaTable();

                // false overwrites any existing file, and Encoding.UTF8 writes a byte-order mark
                // first.
                using (StreamWriter sw = new StreamWriter(fileOut, false, Encoding.UTF8))
                {
                    //write headers
                    sw.WriteLine(columnNames(schemaTable, delimiter));
                    
                    while (reader.Read())
                    {
                        string row = string.Empty;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // A NULL column leaves the field empty but still gets its delimiter,
                            // so every line has the same number of fields.
                            if (!reader.IsDBNull(i))
                            {
                                string value = string.Empty;
                                try
                                {
                                    
                                    // Integer and double columns are formatted with the current
                                    // culture; any other type is read as a string, and if that
                                    // read throws, the catch below leaves the field empty.
                                    if (reader.GetFieldType(i) == typeof(Int64))
                                        value = reader.GetInt64(i).ToString();
                                    else if (reader.GetFieldType(i) == typeof(Int32))
                                        value = reader.GetInt32(i).ToString();
                                    else if (reader.GetFieldType(i) == typeof(double))
                                        value = reader.GetDouble(i).ToString();
                                    else
                                        value = reader.GetString(i);

                                }
                                catch 
                                {
                                    value = string.Empty;
                                }                                 
                                // Quotes are dropped and line breaks become spaces, so a value
                                // never splits a line or needs escaping; only a comma forces
                                // quoting, e.g. a,"b" is written as "a,b".
                                value = value.Replace("\"", ""); //remove quotes
                                value = value.Replace("\n", " "); //remove newlines
                                value = value.Replace("\r", " ");                             

                                if (value.Contains(","))
                                    row += "\"" + value + "\"";
                                else
                                    row += value;
                            }

                            //append delim
                            if (i < reader.FieldCount - 1)
                            {
                                row += delimiter;
                            }
                        }
                        sw.WriteLine(row);
                    }
                }
                reader.Close();

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the next export can open the connection
                // again.
                dbConnection.Close();
            }
        }

        /// <summary>
        /// Builds the header from column 0 of each schema-table row, which holds the column name;
        /// names are neither quoted nor cleaned. A delimiter of "tab" in any letter case becomes a
        /// tab character.
        /// </summary>
        private string columnNames(DataTable dtSchemaTable, string delimiter)
        {
            string strCols =string.Empty;
            
            // Allow use of "Tab" as delimiter
            if (delimiter.ToLower() == "tab")
            {
                delimiter = "\t";
            }

            for (int colIndex = 0; colIndex < dtSchemaTable.Rows.Count; colIndex++)
            {
                //build string of column Names seperated by delimiter
                strCols += dtSchemaTable.Rows[colIndex][0].ToString();
                //append delim
                if (colIndex < dtSchemaTable.Rows.Count - 1)
                {
                    strCols += delimiter;
                }
            }
            
            return strCols;
        }
    }


}
