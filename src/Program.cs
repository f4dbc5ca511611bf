/*
 * Connects to a local SQL Server Express database and, for each branch id from 1 up to the highest
 * in tbl_branch, rounds the stored last_oid down to a multiple of 1000 and then does the same for
 * last_cid. Each rounding also stamps a timestamp column: updated for last_oid and updated2 for
 * last_cid. Both passes share one open connection and, per branch, read the current value with a
 * parameterized scalar query and write it back with a separate update command. The maximum id has
 * to be read first because it bounds both loops.
 */
using System;
using System.Data.SqlClient;

namespace resetRecord
{
    class Program
    {
        static void Main(string[] args)
        {
            
            Console.WriteLine("Resetting the Wallboard records...");
            int maxBranchId, cid, oid;
            // The highest branch_id is used as the loop bound, so branches are assumed to be
            // numbered 1..max; ids missing from that range make the per-branch ExecuteScalar
            // return null; such a branch, like a NULL value, is skipped.
            string sqlCmd2 = "select max(branch_id) from tbl_branch";
            // The password comes from the RESETRECORD_PASSWORD environment variable; if it is
            // unset, concatenating null leaves the password empty.
            string constr = "Data Source=.\\sqlexpress;Initial Catalog=call center;User ID=sa;Password=" + Environment.GetEnvironmentVariable("RESETRECORD_PASSWORD");

            SqlConnection con = new SqlConnection(constr);
            // No transaction is used, so an exception leaves earlier branch updates committed and
            // skips the remaining ones.
            try {
                con.Open();
                using (SqlCommand command = new SqlCommand(sqlCmd2, con))
                {
                    string result = command.ExecuteScalar().ToString();
                    // A table with no rows makes MAX return DBNull, which converts to an empty
                    // string that int.TryParse reads as no branches.
                    int.TryParse(result, out maxBranchId);
                }

                for (int i = 1; i <= maxBranchId; i++)
                {
                    string sqlCmd = "select last_oid from tbl_branch where branch_id = @branchId";
                    using (SqlCommand command = new SqlCommand(sqlCmd, con))
                    {
                        command.Parameters.AddWithValue("@branchId", i);
                        string result = command.ExecuteScalar()?.ToString();
                        if (string.IsNullOrEmpty(result)) continue;
                        // int.Parse throws on a value outside the int range, which ends the run
                        // through the finally block.
                        oid = int.Parse(result);
                        // Integer division truncates toward zero, e.g. 12345 becomes 12000 and 999
                        // becomes 0.
                        oid = (oid / 1000) * 1000;
                        string updateCmd = "update tbl_branch set last_oid = @lastOid,updated=CURRENT_TIMESTAMP where branch_id=@branchId";
                        SqlCommand updateCmd1 = new SqlCommand(updateCmd, con);
                        updateCmd1.Parameters.AddWithValue("@lastOid", oid);
                        updateCmd1.Parameters.AddWithValue("@branchId", i);
                        updateCmd1.ExecuteNonQuery();
                        updateCmd1.Dispose();
                    }
                }

                // Runs only after every last_oid has been handled, repeating the same
                // read-round-write steps for last_cid.
                for (int i = 1; i <= maxBranchId; i++)
                {
                    string sqlCmd = "select last_cid from tbl_branch where branch_id = @branchId";
                    using (SqlCommand command = new SqlCommand(sqlCmd, con))
                    {
                        command.Parameters.AddWithValue("@branchId", i);
                        string result = command.ExecuteScalar()?.ToString();
                        if (string.IsNullOrEmpty(result)) continue;
                        cid = int.Parse(result);
                        cid = (cid / 1000) * 1000;
                        string updateCmd = "update tbl_branch set last_cid = @lastCid,updated2=CURRENT_TIMESTAMP where branch_id=@branchId";
                        SqlCommand updateCmd1 = new SqlCommand(updateCmd, con);
                        updateCmd1.Parameters.AddWithValue("@lastCid", cid);
                        updateCmd1.Parameters.AddWithValue("@branchId", i);
                        updateCmd1.ExecuteNonQuery();
                        updateCmd1.Dispose();
                    }
                }
                con.Close();
            }
            finally
            {
                if (con != null)
                {
                    con.Dispose();
                }
            }
        }
    }
}
