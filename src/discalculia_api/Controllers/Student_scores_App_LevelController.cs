/*
 * Reads and records per-level scores of students in apps, kept in Student_scores_App_Level. The
 * three filtered GET actions take a student id of the form name_number and split it at its single
 * underscore. They query by name and number, adding the app id and then the level number as the
 * route grows; a malformed id returns an empty list without any query. PutScoreLevel inserts a
 * score only after existeStudent and existeApp_Level each find exactly one matching row. All
 * methods share one SqlConnection and open and close it per query, so the checks and the insert
 * run strictly one after another on it.
 */
using discalculia_api.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Http;

namespace discalculia_api.Controllers
{
    public class Student_scores_App_LevelController : ApiController
    {
        private string conString;
        /// <summary>
        /// Shared by all actions and helpers in this controller; each opens it, runs one command
        /// and closes it, so calls must not overlap on it.
        /// </summary>
        private SqlConnection conn;

        public Student_scores_App_LevelController()
        {
            // A missing connection string entry makes this line throw a NullReferenceException, so
            // no action can run.
            this.conString = ConfigurationManager.ConnectionStrings["Alunos_Discalculia"].ConnectionString;
            this.conn = new SqlConnection(conString);
        }


        [HttpGet]
        [Route("api/score_level/")]
        public List<Student_scores_App_Level> GetAllLevelScores()
        {
            List<Student_scores_App_Level> scoreList = new List<Student_scores_App_Level>();

            string selectQuery;

            // No filter: every level score of every student and app is returned.
            selectQuery = "SELECT * FROM Student_scores_App_Level";
            this.conn.Open();
            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                // Values are read through their string form: a NULL in the level number, score or
                // time becomes "" and int.Parse throws a FormatException, while score_date keeps
                // whatever text the column value converts to.
                Student_scores_App_Level s = new Student_scores_App_Level()
                {
                    Student_name = "" + sqlreader["Student_name"],
                    Student_number = "" + sqlreader["Student_number"],
                    App_appID = "" + sqlreader["App_appID"],
                    App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                    score_date = "" + sqlreader["score_date"],
                    level_score = int.Parse("" + sqlreader["level_score"]),
                    level_time = int.Parse("" + sqlreader["level_time"])
                };
                scoreList.Add(s);
            }
            this.conn.Close();
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_level/{id_student}/")]
        public List<Student_scores_App_Level> GetAllLevelScoresStudent(string id_student)
        {
            List<Student_scores_App_Level> scoreList = new List<Student_scores_App_Level>();

            //separar id_student in nome e num
            int parts = 0;
            int n1 = 0;
            int n2 = 0;
            string stud_na = "";
            string stud_nu = "";

            for (int i = 0; i < id_student.Length; i++)
            {
                if (id_student[i] != '_')
                {
                    //os underscores foram retirados
                    if (parts == 0)
                        n1++;
                    else
                        n2++;
                }
                else
                    parts++;
            }
            // Accepts exactly one underscore with text on both sides. "abc_123" gives parts 1, n1
            // 3 and n2 3 and passes; "abc_" fails on n2, "_123" on n1 and "abc_x_12" on parts 2,
            // and each of these returns an empty list without touching the database.
            if (parts == 1 && n2 > 0 && n1 > 0)
            {
                // Reset so the second pass can use parts again to tell which side of the
                // underscore it is on.
                parts = 0;
                // The second pass copies characters before the underscore into stud_na and those
                // after it into stud_nu, dropping the underscore; "abc_123" becomes "abc" and
                // "123".
                for (int i = 0; i < id_student.Length; i++)
                {
                    if (id_student[i] != '_')
                    {
                        //os underscores foram retirados
                        if (parts == 0)
                            stud_na += id_student[i].ToString();
                        else
                            stud_nu += id_student[i].ToString();
                    }
                    else
                        parts++;
                }

                string selectQuery;

                // Both halves must match, so a correct name with a different number returns no
                // rows.
                selectQuery = "SELECT * FROM Student_scores_App_Level WHERE Student_name=@name AND Student_number=@number";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                SqlDataReader sqlreader = cmd.ExecuteReader();
                // Every matching row is returned, in whatever order the database yields, since the
                // query has no ORDER BY.
                while (sqlreader.Read())
                {
                    Student_scores_App_Level s = new Student_scores_App_Level()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        score_date = "" + sqlreader["score_date"],
                        level_score = int.Parse("" + sqlreader["level_score"]),
                        level_time = int.Parse("" + sqlreader["level_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            // An empty list can mean a malformed id or a student with no level scores; the caller
            // cannot tell them apart.
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_level/{id_student}/{id_app}/")]
        public List<Student_scores_App_Level> GetAppAllLevelScoresStudent(string id_student, string id_app)
        {
            List<Student_scores_App_Level> scoreList = new List<Student_scores_App_Level>();

            //separar id_student in nome e num
            int parts = 0;
            int n1 = 0;
            int n2 = 0;
            string stud_na = "";
            string stud_nu = "";

            for (int i = 0; i < id_student.Length; i++)
            {
                if (id_student[i] != '_')
                {
                    //os underscores foram retirados
                    if (parts == 0)
                        n1++;
                    else
                        n2++;
                }
                else
                    parts++;
            }
            // Same name_number validation and split as in GetAllLevelScoresStudent; only the query
            // below adds the app filter.
            if (parts == 1 && n2 > 0 && n1 > 0)
            {
                parts = 0;
                for (int i = 0; i < id_student.Length; i++)
                {
                    if (id_student[i] != '_')
                    {
                        //os underscores foram retirados
                        if (parts == 0)
                            stud_na += id_student[i].ToString();
                        else
                            stud_nu += id_student[i].ToString();
                    }
                    else
                        parts++;
                }

                string selectQuery;

                // Narrows the student's scores to one app, e.g. "abc_123" with app id "A1" returns
                // only that student's level rows for A1.
                selectQuery = "SELECT * FROM Student_scores_App_Level WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                cmd.Parameters.AddWithValue("@appID", id_app ?? "");
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    Student_scores_App_Level s = new Student_scores_App_Level()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        score_date = "" + sqlreader["score_date"],
                        level_score = int.Parse("" + sqlreader["level_score"]),
                        level_time = int.Parse("" + sqlreader["level_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_level/{id_student}/{id_app}/{nro_nivel}/")]
        public List<Student_scores_App_Level> GetLevelScoresStudent(string id_student, string id_app, string nro_nivel)
        {
            List<Student_scores_App_Level> scoreList = new List<Student_scores_App_Level>();

            //separar id_student in nome e num
            int parts = 0;
            int n1 = 0;
            int n2 = 0;
            string stud_na = "";
            string stud_nu = "";

            for (int i = 0; i < id_student.Length; i++)
            {
                if (id_student[i] != '_')
                {
                    //os underscores foram retirados
                    if (parts == 0)
                        n1++;
                    else
                        n2++;
                }
                else
                    parts++;
            }
            // Id handling repeats GetAllLevelScoresStudent; the query here also filters by app and
            // level, so "abc_123", "A1", "2" returns only the rows for level 2 of A1.
            if (parts == 1 && n2 > 0 && n1 > 0)
            {
                parts = 0;
                for (int i = 0; i < id_student.Length; i++)
                {
                    if (id_student[i] != '_')
                    {
                        //os underscores foram retirados
                        if (parts == 0)
                            stud_na += id_student[i].ToString();
                        else
                            stud_nu += id_student[i].ToString();
                    }
                    else
                        parts++;
                }

                string selectQuery;

                // The level number stays the route string and is handed to the database unchanged,
                // so "2" is compared with App_Level_level_number there rather than parsed here.
                selectQuery = "SELECT * FROM Student_scores_App_Level WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID AND App_Level_level_number=@nivel";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                cmd.Parameters.AddWithValue("@appID", id_app ?? "");
                cmd.Parameters.AddWithValue("@nivel", nro_nivel ?? "");
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    Student_scores_App_Level s = new Student_scores_App_Level()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        score_date = "" + sqlreader["score_date"],
                        level_score = int.Parse("" + sqlreader["level_score"]),
                        level_time = int.Parse("" + sqlreader["level_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            return scoreList;
        }
        /// <summary>
        /// Confirms that the name and number pair exists in Student; true only for exactly one row,
        /// so no row or a repeated pair gives false.
        /// </summary>
        public Boolean existeStudent(string name, string number)
        {
            List<string> studentList = new List<string>();
            string selectQuery;

            selectQuery = "SELECT name FROM Student WHERE name=@name AND number=@number";
            this.conn.Open();

            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@name", name ?? "");
            cmd.Parameters.AddWithValue("@number", number ?? "");
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                //Guardar 
                string name_stud = "" + sqlreader["name"];
                studentList.Add(name_stud);
            }
            // Closed before returning so PutScoreLevel can open the connection again for the next
            // check.
            this.conn.Close();
            if (studentList.Count == 1)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Checks that the level number exists for this app in App_Level. PutScoreLevel calls it
        /// only when existeStudent returned true, because &amp;&amp; stops at the first false.
        /// </summary>
        public Boolean existeApp_Level(string appID, int level_number)
        {
            List<string> app_levelList = new List<string>();

            // The int is sent as text, e.g. level 2 becomes "2".
            string nivel = "" + level_number;
            string selectQuery;

            selectQuery = "SELECT level_number FROM App_Level WHERE App_appID=@appID AND level_number=@nivel";
            this.conn.Open();

            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@appID", appID ?? "");
            cmd.Parameters.AddWithValue("@nivel", nivel);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            // Each matching row adds its level number; only the count of rows is used afterwards.
            while (sqlreader.Read())
            {
                //Guardar numero de nivel
                string nro = "" + sqlreader["level_number"];
                app_levelList.Add(nro);
            }
            this.conn.Close();
            // As with the student check, exactly one row is required.
            if (app_levelList.Count == 1)
            {
                return true;
            }
            return false;

        }
        // PUT: api/score_level
        [HttpPut]
        [Route("api/score_level")]
        public IHttpActionResult PutScoreLevel([FromBody]Student_scores_App_Level score_level)
        {
            //testar se Student_name e Student_number existem, App_appID existe e App_Level_level_number existe
            //na tabela App_Level

            if (existeStudent(score_level.Student_name, score_level.Student_number)
                && existeApp_Level(score_level.App_appID, score_level.App_Level_level_number))
            {

                // Numeric fields are passed as strings like the other parameters; level 3, score
                // 80 and time 45 are sent as "3", "80" and "45".
                string nro_nivel = "" + score_level.App_Level_level_number;
                string nota_nivel = "" + score_level.level_score;
                string tempo_nivel = "" + score_level.level_time;


                // score_date is stored as received; Student_scores_App_TaskController later looks
                // up this row by the same student, app, level and score_date before it accepts a
                // task score.
                string insertQuery = "INSERT INTO Student_scores_App_Level (Student_name, Student_number, App_appID, App_Level_level_number, score_date, level_score, level_time) " +
                        "VALUES(@name, @number, @appID, @nivel, @date, @score, @time)";

                // Opened only after both checks have returned, since each closed the connection it
                // used.
                this.conn.Open();

                SqlCommand cmd = new SqlCommand(insertQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", score_level.Student_name ?? "");
                cmd.Parameters.AddWithValue("@number", score_level.Student_number ?? "");
                cmd.Parameters.AddWithValue("@appID", score_level.App_appID ?? "");
                cmd.Parameters.AddWithValue("@nivel", nro_nivel);
                cmd.Parameters.AddWithValue("@date", score_level.score_date ?? "");
                cmd.Parameters.AddWithValue("@score", nota_nivel);
                cmd.Parameters.AddWithValue("@time", tempo_nivel);
                try
                {
                    // A failing insert still closes the connection in finally and the exception
                    // propagates, so Ok(true) is reached only after a successful write.
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    this.conn.Close();
                }

                return Ok(true);
            }

            // Reached when the student check or the app level check failed; nothing is written and
            // the reply is HTTP 200 with false.
            return Ok(false);

        }
    }
}
