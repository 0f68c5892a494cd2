/*
 * Prints the current calendar member of a named level from an Oracle database, or the member a
 * given number of steps before or after it. Main checks that there are three arguments and builds
 * an instance whose constructor splits a level descriptor such as "WEEK+2" into level, direction
 * and offset. GetCalendarMember then reads a password from a configuration file beside the
 * executable, opens the connection and picks a query by level. The special levels SHOW_ALL and
 * WEEK_OF_MONTH print a table of every current member or the current week's position in its month.
 * Exit code 0 means success; a negative code means failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using EPBatchLibrary;
using System.IO;
using System.Globalization;

using Oracle.ManagedDataAccess.Client;

namespace QuavoVel
{
    class CurrentEKBTime
    {
        /// <summary>
        /// Static, and set before the constructor can throw, so Main can still echo the uppercased
        /// descriptor in its failure message.
        /// </summary>
        static string levelArg = string.Empty;

        /// <summary>
        /// Negative values cannot collide with 0, which Main returns on success.
        /// </summary>
        enum ReturnCode : int
        {
            ARGUMENT_MISSING = -9002,
            CANNOT_DETERMINE = -9001
        }

        static int Main(string[] args)
        {
            int returnCode = 0;
            string calendarMember = string.Empty;

            if (args.Length != 3)
            {
                returnCode = (int)ReturnCode.ARGUMENT_MISSING;
            }
            else
            {
                try
                {
                    CurrentEKBTime curTime = new CurrentEKBTime(args);

                    calendarMember = curTime.GetCalendarMember();
                    // An empty result covers both "no current member found" and any error that
                    // GetCalendarMember caught and reported itself.
                    if (calendarMember == string.Empty)
                    {
                        returnCode = (int)ReturnCode.CANNOT_DETERMINE;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    returnCode = (int)ReturnCode.CANNOT_DETERMINE;
                }
            }
            // Only the default branch prints the result, so stdout holds either the member, a
            // usage line or an error message.
            switch (returnCode)
            {
                case (int)ReturnCode.ARGUMENT_MISSING:
                    Console.WriteLine(@"Usage: [user] [data source] [level]");
                    break;
                case (int)ReturnCode.CANNOT_DETERMINE:
                    Console.WriteLine(@"Cannot determine current time [" + levelArg + "]");
                    break;
                default:
                    Console.WriteLine(calendarMember);
                    break;
            }
            return returnCode;
        }

        /// <summary>
        /// Level name is matched case-insensitively; a5 is read back as the member's start date for
        /// the offset queries.
        /// </summary>
        readonly string currentMemberQuery = @"SELECT b.id,
       b.a5
FROM   pf_md_dimlevel a,
       bembr4 b
WHERE  a.cur_time_memb_key IS NOT NULL
       AND B.member_tech_key = A.cur_time_memb_key
       AND Upper(a.level_name) = Upper(:levelName)";

        /// <summary>
        /// Lists one row per level that has a current member, ordered by distance_from_core
        /// descending; no parameters are bound.
        /// </summary>
        readonly string currentMembersQuery = @"SELECT b.id AS member_id,
       b.a5 AS start_date,
       c.id AS level_id
FROM   pf_md_dimlevel a,
       bembr4 b,
       level_definition c
WHERE  a.cur_time_memb_key IS NOT NULL
       AND B.member_tech_key = A.cur_time_memb_key
       AND B.level_def_tech_key = C.member_def_tech_key
ORDER  BY C.distance_from_core DESC";

        /// <summary>
        /// Finds the member whose a5 date is today, then returns the id of its ancestor at distance
        /// 1.
        /// </summary>
        readonly string currentWeekIdQuery = @"SELECT b.id
FROM   bembr4 a,
       bembr4 b,
       bembrrel4 c
WHERE  To_char(a.a5, 'mm/dd/yyyy') = To_char(sysdate, 'mm/dd/yyyy')
       AND c.ancestor_member_tech_key = b.member_tech_key
       AND c.descendent_member_tech_key = a.member_tech_key
       AND c.ancestor_distance_from_core = 1";

        /// <summary>
        /// Uses &gt;=, so the current member itself is row 0 and the list runs forward by date; the
        /// offset indexes straight into it.
        /// </summary>
        readonly string futureMembersQuery = @"SELECT a.id,
       a.a5
FROM   bembr4 a,
      level_definition b
WHERE  a.a5 >= To_date(:startDate, 'mm/dd/yyyy')
       AND A.level_def_tech_key = B.member_def_tech_key
       AND Upper(B.id) = Upper(:levelName)
ORDER  BY a.a5";

        /// <summary>
        /// Sorted descending with &lt;=, so row 0 is again the current member. Upper(B.id) is
        /// compared to :levelName as given, which works because the constructor already uppercased
        /// the level.
        /// </summary>
        readonly string pastMembersQuery = @"SELECT a.id,
       a.a5
FROM   bembr4 a,
       level_definition b
WHERE  a.a5 <= To_date(:startDate, 'mm/dd/yyyy')
       AND A.level_def_tech_key = B.member_def_tech_key
       AND Upper(B.id) = :levelName
ORDER  BY a.a5 DESC";

        /// <summary>
        /// Starts from today's member, takes its ancestor at distance 1, then that member's
        /// ancestor at distance 2 from core, and lists its distance-1 descendants by id; week
        /// position depends on this id order.
        /// </summary>
        readonly string weeksForMonthQuery = @"SELECT a.id
		FROM   bembr4 a,
						 bembrrel4 b
		WHERE  B.ancestor_member_tech_key =
					 (SELECT a.member_tech_key
						FROM   bembr4 a,
									 bembrrel4 b
						WHERE  b.descendent_member_tech_key =
									 (SELECT b.member_tech_key
										FROM   bembr4 a,
													 bembr4 b,
													 bembrrel4 c
										WHERE  To_char(a.a5, 'mm/dd/yyyy') =
													 To_char(
													 sysdate, 'mm/dd/yyyy')
													 AND
													 c.ancestor_member_tech_key =
													 b.member_tech_key
													 AND
													 c.descendent_member_tech_key =
													 a.member_tech_key
													 AND
													 c.ancestor_distance_from_core =
													 1)
									 AND
									 b.ancestor_member_tech_key = a.member_tech_key
									 AND b.ancestor_distance_from_core =
									 2)
					 AND a.member_tech_key = b.descendent_member_tech_key
					 AND b.descendent_distance_from_core = 1
		ORDER  BY a.id";

        /// <summary>
        /// Example: "month-3" becomes "MONTH-3", the '+' split yields one part and the '-' split
        /// yields ["MONTH","3"], so level is MONTH, offset 3, back is true. "A+1-2" and "A+1+2"
        /// throw. A non-numeric offset makes Convert.ToInt16 throw, which Main reports as
        /// CANNOT_DETERMINE.
        /// </summary>
        private CurrentEKBTime(string[] args)
        {
            login = args[0].Trim();
            dataSource = args[1].Trim();
            levelArg = args[2].Trim().ToUpper();
            level = levelArg;
            string[] offsets = levelArg.Split('+');
            string[] negoffsets = levelArg.Split('-');
            if (offsets.Length > 1 && negoffsets.Length > 1)
            {
                throw new ArgumentException(@"Invalid Level Descriptor");
            }
            if (offsets.Length > 1)
            {
                if (offsets.Length > 2)
                {
                    throw new ArgumentException(@"Invalid Level Descriptor");
                }
                level = offsets[0];
                offset = Convert.ToInt16(offsets[1]);
                forward = true;
            }
            else if (negoffsets.Length > 1)
            {
                if (negoffsets.Length > 2)
                {
                    throw new ArgumentException(@"Invalid Level Descriptor");
                }
                level = negoffsets[0];
                offset = Convert.ToInt16(negoffsets[1]);
                back = true;
            }
            // The configuration file is looked up beside the entry assembly, not in the working
            // directory.
            string assemblyFolderPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
            configurationPath = Path.Combine(assemblyFolderPath, "EPBatchFacility.xml");
        }

        readonly bool back = false;
        readonly bool forward = false;
        readonly string configurationPath = string.Empty;
        readonly string dataSource = string.Empty;
        readonly string login = string.Empty;
        readonly string level = string.Empty;
        readonly int offset = 0;

        string GetCalendarMember()
        {
            string returnValue = string.Empty;
            string startDate = string.Empty;

            // Determine login password
            ConfigurationManager configurationManager = ConfigurationManager.Instance;

            configurationManager.Initialize(configurationPath);

            // The login is passed as both arguments of the password lookup.
            string databasePassword = configurationManager.PasswordForKey(
                login, login);

            string connectionString = string.Format(
                "Data Source={0};User ID={1};Password={2}",
                this.dataSource, this.login, databasePassword);

            OracleConnection connection = new OracleConnection(connectionString);
            try
            {
                connection.Open();
                OracleCommand command = connection.CreateCommand();
                // Parameters are bound by name rather than by position in the SQL text.
                command.BindByName = true;
                if (level == "SHOW_ALL")
                {
                    // The query has no placeholders, so Format returns it unchanged.
                    command.CommandText = string.Format(currentMembersQuery, level);
                    OracleDataReader reader = command.ExecuteReader();
                    StringBuilder sb=new StringBuilder();
                    sb.AppendLine("");
                    sb.AppendLine(string.Format("{0,-20}{1,-20}{2,10}", "Member", "Level", "Start Date"));
                    sb.AppendLine(string.Format("{0,-20}{1,-20}{2,10}", "-------------------", "-------------------", "----------"));
                    while (reader.Read()) 
                    {
                        // Keeps only the text before the first space of the start date, dropping
                        // any time part.
                        sb.AppendLine(string.Format("{0,-20}{1,-20}{2,10}", reader["member_id"].ToString(), reader["level_id"].ToString(), reader["start_date"].ToString().Split(' ')[0]));
                    }
                    returnValue = sb.ToString();
                }
                else
                {
                    if (level == "WEEK_OF_MONTH")
                    {
                        // Determine all the weeks for the current month
                        command.CommandText = weeksForMonthQuery;
                        OracleDataReader reader = command.ExecuteReader();
                        List<String> listofWeeks = new List<String>();
                        while (reader.Read()) 
                        {
                            listofWeeks.Add(reader["id"].ToString());
                        }

                        // get first record for current week id
                        command.CommandText = currentWeekIdQuery;
                        string curWeekId = command.ExecuteScalar().ToString();

                        // IndexOf returns -1 when today's week is missing from the list, so the
                        // result is "0" and Main still reports success.
                        int weekOfMonth = listofWeeks.IndexOf(curWeekId) + 1;
                        // Returning here still runs the finally block that closes the connection.
                        return weekOfMonth.ToString();
                    }
                    command.CommandText = currentMemberQuery;
                    command.Parameters.Add(new OracleParameter("levelName", level));
                    OracleDataReader memberReader = command.ExecuteReader();

                    // If several rows match, the last one read wins.
                    while (memberReader.Read())
                    {
                        returnValue = memberReader["id"].ToString();
                        // Rendered with the mask mm/dd/yyyy that the date queries parse it with,
                        // whatever the machine's regional date format.
                        startDate = ((DateTime)memberReader["a5"]).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    }
                    // An offset of 0, as in "WEEK+0", or no current member skips the step and
                    // keeps the current member.
                    if (returnValue != string.Empty && this.offset > 0 && ( forward || back ))
                    {
                        if (forward)
                        {
                            command.CommandText = futureMembersQuery;
                        }
                        else
                        {
                            command.CommandText = pastMembersQuery;
                        }
                        // Clearing is required because levelName is already bound from the first
                        // query; adding it again would duplicate it.
                        command.Parameters.Clear();
                        command.Parameters.Add(new OracleParameter("startDate", startDate));
                        command.Parameters.Add(new OracleParameter("levelName", level));
                        memberReader = command.ExecuteReader();

                        List<string> membersFromCurrent = new List<string>();

                        while (memberReader.Read())
                        {
                            membersFromCurrent.Add(memberReader["id"].ToString());
                        }
                        // Example: with members [MAR, APR] and offset 2 there is no index 2, so
                        // the code throws and the catch turns the result into empty.
                        if (offset >= membersFromCurrent.Count)
                        {
                            returnValue = string.Empty;
                            throw new Exception(@"Reference beyond defined Calendar");
                        }
                        returnValue = membersFromCurrent[offset];

                    }
                }
            }
            catch (Exception ex)
            {
                // The message goes to stdout before Main prints its own failure line.
                Console.WriteLine(ex.Message);
                // The current member may already be set when the offset query fails.
                returnValue = string.Empty;
            }
            finally
            {
                // Runs on every path, including the early return for WEEK_OF_MONTH.
                connection.Close();
            }
            return returnValue;
        }
    }
}
