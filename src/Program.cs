/*
 * Picks one of three database jobs by the first argument and calls the matching method on a
 * mySqlServer object. It then prints what that call left in the object's result or dresult list,
 * so printing must come after the call. A missing or unknown first argument prints the usage text.
 */
using System;

namespace FaceManagement
{
    class Program
    {
        static void Main(string[] args)
        {
            mySqlServer db = new mySqlServer();
            string command = args.Length > 0 ? args[0] : "";
            if (command == "getXEmployee")
            {
                // With no second argument the order value is 1; a non-numeric argument makes
                // int.Parse throw and ends the program.
                db.getXEmployee(args.Length > 1 ? int.Parse(args[1]) : 1);
                foreach (string empid in db.result)
                {
                    Console.WriteLine(empid);
                }
            }
            else if (command == "delXEmployee")
            {
                db.delXEmployee(args.Length > 1 ? args[1] : null);
            }
            else if (command == "getEmpCardNo")
            {
                // Defaults are 0 and false; the && keeps bool.Parse from reading args[2] when only
                // two arguments are given.
                db.getEmpCardNo(args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 && bool.Parse(args[2]));
                foreach (mySqlServer.empidcardno row in db.dresult)
                {
                    // Each row prints as four tab-separated fields, which is how the tests pick
                    // rows out of the output.
                    Console.WriteLine(row.empid + "\t" + row.empidnumber + "\t" + row.cardno + "\t" + row.name);
                }
            }
            else
            {
                Console.WriteLine("getXEmployee [dOrder]");
                Console.WriteLine("delXEmployee [empid]");
                Console.WriteLine("getEmpCardNo [whcardno] [wEPhotoOnly]");
            }
        }
    }
}
