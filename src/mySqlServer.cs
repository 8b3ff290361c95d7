/*
 * Reads employee rows from a SQL Server database into public lists and updates one employee
 * column. Each query method first calls dbConn, which reloads the connection values from Setting
 * through myinit and opens a new connection. The method then runs its command and closes the
 * connection in a finally block. Results build up in result (ids only) and dresult (id, number,
 * card and name records); nothing here clears either list, so repeated calls append to them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace FaceManagement
{
    class mySqlServer
    {
        /// <summary>
        /// These starting values are overwritten by myinit on every dbConn call, so they only stand
        /// until the first connection attempt.
        /// </summary>
        string datasource = "203.0.113.11";
        string database = "xxxAttendanceData";
        string username = "FR";
        string password = "<DB_PASSWORD>";
        public SqlDataReader reader;

        SqlConnection conn;
        public List<string> result = new List<string>();
        /// <summary>
        /// One record per employeehr row; getEmpCardNo chooses empidnumber and cardno by its own
        /// rules.
        /// </summary>
        public struct empidcardno
        {
            public string empid;
            public string empidnumber;
            public string cardno;
            public string name;
        }

        public List<empidcardno> dresult = new List<empidcardno>();

        Setting setting = new Setting();

        /// <summary>
        /// Reading the settings again on each dbConn call means edited settings take effect on the
        /// next query.
        /// </summary>
        public void myinit()
        {
            setting.read();

            datasource = setting.mainip;
            database = setting.mainsc;
            username = setting.mainid;
            password = setting.mainpw;
        }

        public void dbConn()
        {
            myinit();

            // "NONE" from the settings means no database; conn stays unopened, and callers return
            // without querying.
            if (database == "NONE")
            {
                Console.WriteLine("No database defined");
                Console.WriteLine("");
                return;

            }
            Console.WriteLine(database);
            Console.WriteLine(username);

            string connectionString = "Data Source=" + datasource + ";Initial Catalog=" + database
                        + ";Persist Security Info=True;User ID=" + username + ";Password=" + password;

            // Each dbConn call replaces conn with a new connection object.
            conn = new SqlConnection(connectionString);

            conn.Open();

            Console.WriteLine("-Successful");
            Console.WriteLine("");
            Console.WriteLine("");
        }
        public void dbClose()
        {
            conn.Close();
        }
        /// <summary>
        /// A dOrder of -1 sorts ascending and any other value sorts descending. Selects employees
        /// whose emp_id equals card_no, who have no employeehr row and whose status is not
        /// TODELETE, and appends their ids to result.
        /// </summary>
        public void getXEmployee(int dOrder = 1)
        {
            string getStringHR;
            if (dOrder == -1)
            {
                 getStringHR = "select emp_id from employee " +
                " where emp_id = card_no " +
                " and emp_id not in (select emp_id from employeehr) " +
                "and status<>'TODELETE' ORDER BY emp_id ASC;";
            }
            else
            {
                 getStringHR = "select emp_id from employee " +
               " where emp_id = card_no " +
               " and emp_id not in (select emp_id from employeehr) " +
               "and status<>'TODELETE' ORDER BY emp_id DESC;";
            }

            dbConn();
            if (conn == null) return;

            try
            {
                using (SqlCommand cmd1 = new SqlCommand(getStringHR, conn))
                {
                    reader = cmd1.ExecuteReader();
                    while (reader.Read())
                    {
                        result.Add(reader[0].ToString());
                    }

                }
            }
            finally
            {
                dbClose();
            }
        }

        /// <summary>
        /// Sets resigned to an empty string on the row with this emp_id.
        /// </summary>
        public void delXEmployee(string empid)
        {
          
            string getStringHR = "update employee set resigned=''  where emp_id=@empid ";
       

            dbConn();
            if (conn == null) return;

            try
            {
                using (SqlCommand cmd1 = new SqlCommand(getStringHR, conn))
                {
                    // A null empid is sent as an empty string, so the parameter always carries a
                    // value.
                    cmd1.Parameters.AddWithValue("@empid", empid ?? "");
                    cmd1.ExecuteNonQuery(); 

                }
            }
            finally
            {
                dbClose();
            }
        }

        /// <summary>
        /// Passing whcardno 1 takes the card number from secID2. Setting wEPhotoOnly limits rows to
        /// ids that have a .jpg in the pictures folder.
        /// </summary>
        public void getEmpCardNo(int whcardno = 0, bool wEPhotoOnly = false)
        {
            Console.WriteLine("getEmpCardNo()");
            Console.WriteLine("===================");

            var photos = "";
            var photoParams = "";
            var photoIds = new List<string>();
            if (wEPhotoOnly)
            {
                 var path = "../../../../FRPictures/";

                // get list of files from path:
                foreach (var f in Directory.GetFiles(path, "*.jpg"))
                {
                    // Drops the folder prefix and the four-character ".jpg" suffix, so
                    // "../../../../FRPictures/1234.jpg" becomes "1234".
                    var f1 = f.Substring(path.Length);
                    f1 = f1.Substring(0, f1.Length-4);
                    if (photos != "") {
                        photos += ", ";
                        photoParams += ", ";
                    }
                    photos += "'" + f1 + "'";
                    // Placeholders are @photo0, @photo1 and so on, each numbered by its index in
                    // photoIds, and they are bound in that order below.
                    photoParams += "@photo" + photoIds.Count;
                    photoIds.Add(f1);

                    Console.WriteLine(f1);
                }

                Console.WriteLine(photos);
            }

            string getStringHR;
            // Columns come back as emp_id, cardno (secID2), emp_name, usecard and secId, and the
            // loop below reads them by index 0 to 4.
            getStringHR = "select  emp_id, secID2 cardno, emp_name, usecard, secId  from employeehr " +
        " where 1 = 1 " +
        "  and " +
        "  ( " +
        "   (ISNUMERIC(emp_id) = 1 ) " +
        " or " +
        "  (ISNUMERIC(emp_id) = 0)  " +
        " ) ";
            if (wEPhotoOnly)
            {
                // Adds an emp_id filter, then unions with a second copy of the base query, which
                // the next line filters on secid. A row matches if either its emp_id or its secid
                // names a photo. Both halves share the same parameters.
                getStringHR += " and emp_id in (" + photoParams + ") Union " + getStringHR;
                getStringHR += " and secid  in (" + photoParams + ") ";
            }

            dbConn();
            if (conn == null) return;


            // The struct is reused, and each Add stores its current values; every field is
            // reassigned on each row before the Add.
            empidcardno newedb = default(empidcardno);
            

            try
            {
                Console.WriteLine("\n\n" + getStringHR);
                Console.WriteLine("Queryinggggg ...");
                using (SqlCommand cmd1 = new SqlCommand(getStringHR, conn))
                {
                    for (int p = 0; p < photoIds.Count; p++)
                    {
                        cmd1.Parameters.AddWithValue("@photo" + p, photoIds[p]);
                    }
                    reader = cmd1.ExecuteReader();
                    while (reader.Read())
                    {
                        // An emp_id that does not parse counts as 0, so it is below 100 and takes
                        // secId. For example, "42" gives secId, while "1234" keeps "1234".
                        int i = 0;
                        try
                        {
                            i = int.Parse(reader[0].ToString());
                        }
                        catch
                        {
                            i = 0;
                        }
                        newedb.empid = reader[0].ToString();
                        if (i < 100)
                        {
                            newedb.empidnumber = reader[4].ToString();
                        }
                        else
                        {
                            newedb.empidnumber = reader[0].ToString();
                        }

                        // When usecard is "1" or whcardno is 1, secID2 is padded to ten characters
                        // with zeros, so "123" becomes "0000000123".
                        if (reader[3].ToString() == "1" || whcardno == 1)
                        {
                            newedb.cardno = reader[1].ToString().PadLeft(10).Replace(' ', '0');
                        }
                        else
                        {

                            // Otherwise the padded emp_id is used, unless it does not parse as a
                            // nonzero int. In that case, as with "0000000A12", secID2 is used
                            // instead.
                            newedb.cardno = reader[0].ToString().PadLeft(10).Replace(' ', '0');
                            try
                            {
                                i = int.Parse(newedb.cardno);
                            }
                            catch
                            {
                                i = 0;
                            }
                            if (i == 0)
                            {
                                newedb.cardno = reader[1].ToString().PadLeft(10).Replace(' ', '0');
                            }
                        }

                        newedb.name = reader[2].ToString();

                        dresult.Add(newedb);
                    }

                }

            }
            catch (Exception ex)
            {
                // Errors are printed and swallowed; any rows read before the failure stay in
                // dresult.
                Console.WriteLine("Error: " + ex.Message);
            }
            finally
            {
                dbClose();
            }
        }
    }
}
