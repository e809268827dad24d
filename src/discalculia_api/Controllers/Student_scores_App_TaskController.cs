/*
 * Reads and records per-task scores in Student_scores_App_Task, where each task score refers to a
 * level score taken on a given date. The filtered GET actions split a name_number student id at
 * its single underscore and narrow the query step by step with the app id, level number and task
 * number. An id without exactly one underscore and text on both sides yields an empty list.
 * PutScoreTask inserts only when three checks pass: the student exists, the task exists under that
 * app and level, and a level score row with the same student, app, level and score_date exists.
 * One SqlConnection is shared, and each query opens and closes it in turn.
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
    public class Student_scores_App_TaskController : ApiController
    {
        private string conString;
        /// <summary>
        /// One connection shared by every action and by the three checks PutScoreTask runs in
        /// sequence; each opens it and closes it before the next one starts.
        /// </summary>
        private SqlConnection conn;

        public Student_scores_App_TaskController()
        {
            // Fails with a NullReferenceException when the Alunos_Discalculia connection string is
            // missing from configuration.
            this.conString = ConfigurationManager.ConnectionStrings["Alunos_Discalculia"].ConnectionString;
            this.conn = new SqlConnection(conString);
        }


        [HttpGet]
        [Route("api/score_task/")]
        public List<Student_scores_App_Task> GetAllTasksScores()
        {
            List<Student_scores_App_Task> scoreList = new List<Student_scores_App_Task>();

            string selectQuery;

            // Unfiltered: returns every task score of every student.
            selectQuery = "SELECT * FROM Student_scores_App_Task";
            this.conn.Open();
            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                // Each field goes through its string form; a NULL in the level, task, score or
                // time becomes "" and int.Parse throws a FormatException, while the level score
                // date stays text.
                Student_scores_App_Task s = new Student_scores_App_Task()
                {
                    Student_name = "" + sqlreader["Student_name"],
                    Student_number = "" + sqlreader["Student_number"],
                    App_appID = "" + sqlreader["App_appID"],
                    App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                    App_Task_task = int.Parse("" + sqlreader["App_Task_task"]),
                    Student_scores_App_Level_score_date = "" + sqlreader["Student_scores_App_Level_score_date"],
                    task_score = int.Parse("" + sqlreader["task_score"]),
                    task_time = int.Parse("" + sqlreader["task_time"])
                };
                scoreList.Add(s);
            }
            this.conn.Close();
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_task/{id_student}/")]
        public List<Student_scores_App_Task> GetAllTaskScoresStudent(string id_student)
        {
            List<Student_scores_App_Task> scoreList = new List<Student_scores_App_Task>();

            //separar id_student in nome e num
            int parts = 0;
            // parts counts underscores; n1 and n2 count the other characters before and after the
            // first one, so the id is checked before any string is built.
            int n1 = 0;
            int n2 = 0;
            // Name and number start empty and are filled only if the id passes validation.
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
            // Exactly one underscore with characters on both sides is required: "abc_12" passes
            // with n1 3 and n2 2, while "abc12", "abc_" and "abc_12_x" fail and leave the list
            // empty without a query.
            if (parts == 1 && n2 > 0 && n1 > 0)
            {
                // parts is zeroed again and now marks whether the loop has passed the underscore.
                parts = 0;
                // Splits the accepted id, e.g. "abc_12" into stud_na "abc" and stud_nu "12",
                // leaving out the underscore.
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

                // Returns all task scores of that name and number pair across every app, level and
                // task.
                selectQuery = "SELECT * FROM Student_scores_App_Task WHERE Student_name=@name AND Student_number=@number";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    // Rows come back in database order; the query has no ORDER BY.
                    Student_scores_App_Task s = new Student_scores_App_Task()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        App_Task_task = int.Parse("" + sqlreader["App_Task_task"]),
                        Student_scores_App_Level_score_date = "" + sqlreader["Student_scores_App_Level_score_date"],
                        task_score = int.Parse("" + sqlreader["task_score"]),
                        task_time = int.Parse("" + sqlreader["task_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            // Empty both when the id was rejected and when the student has no task scores.
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_task/{id_student}/{id_app}/")]
        public List<Student_scores_App_Task> GetAppAllTaskScoresStudent(string id_student, string id_app)
        {
            List<Student_scores_App_Task> scoreList = new List<Student_scores_App_Task>();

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
            // Same validation and split as GetAllTaskScoresStudent; only the app filter is added
            // to the query.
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

                // For example, id "abc_12" with app "A1" keeps only that student's task rows for
                // A1.
                selectQuery = "SELECT * FROM Student_scores_App_Task WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                cmd.Parameters.AddWithValue("@appID", id_app ?? "");
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    Student_scores_App_Task s = new Student_scores_App_Task()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        App_Task_task = int.Parse("" + sqlreader["App_Task_task"]),
                        Student_scores_App_Level_score_date = "" + sqlreader["Student_scores_App_Level_score_date"],
                        task_score = int.Parse("" + sqlreader["task_score"]),
                        task_time = int.Parse("" + sqlreader["task_time"])
                    };
                    scoreList.Add(s);
                }
                // Closed only inside the accepted branch, because a rejected id never opens the
                // connection.
                this.conn.Close();
            }
            return scoreList;
        }

        [HttpGet]
        [Route("api/score_task/{id_student}/{id_app}/{nro_nivel}/")]
        public List<Student_scores_App_Task> GetLevelScoresStudent(string id_student, string id_app, string nro_nivel)
        {
            List<Student_scores_App_Task> scoreList = new List<Student_scores_App_Task>();

            //separar id_student in nome e num
            int parts = 0;
            int n1 = 0;
            int n2 = 0;
            string stud_na = "";
            string stud_nu = "";

            // For "abc_12" this loop ends with parts 1, n1 3 and n2 2, which the check below
            // accepts.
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
            // Repeats the id split; the query then keeps only task rows of one app level for that
            // student.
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

                selectQuery = "SELECT * FROM Student_scores_App_Task WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID AND App_Level_level_number=@nivel";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                cmd.Parameters.AddWithValue("@appID", id_app ?? "");
                // The level number from the route is passed as a string and compared by the
                // database with App_Level_level_number.
                cmd.Parameters.AddWithValue("@nivel", nro_nivel ?? "");
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    Student_scores_App_Task s = new Student_scores_App_Task()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        App_Task_task = int.Parse("" + sqlreader["App_Task_task"]),
                        Student_scores_App_Level_score_date = "" + sqlreader["Student_scores_App_Level_score_date"],
                        task_score = int.Parse("" + sqlreader["task_score"]),
                        task_time = int.Parse("" + sqlreader["task_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            // Empty both for a rejected id and for a level with no task scores.
            return scoreList;
        }
        [HttpGet]
        [Route("api/score_task/{id_student}/{id_app}/{nro_nivel}/{nro_tarefa}/")]
        public List<Student_scores_App_Task> GetTaskScoresStudent(string id_student, string id_app, string nro_nivel, string nro_tarefa)
        {
            List<Student_scores_App_Task> scoreList = new List<Student_scores_App_Task>();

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
            // Id check as in the other filtered actions; this route adds the task number and
            // narrows the result to a single task of one app level.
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

                selectQuery = "SELECT * FROM Student_scores_App_Task WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID AND App_Level_level_number=@nivel AND App_Task_task=@tarefa";
                this.conn.Open();
                SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", stud_na);
                cmd.Parameters.AddWithValue("@number", stud_nu);
                cmd.Parameters.AddWithValue("@appID", id_app ?? "");
                cmd.Parameters.AddWithValue("@nivel", nro_nivel ?? "");
                // Like nro_nivel, the task number stays the route string; the path
                // api/score_task/abc_12/A1/2/5/ asks for task 5 of level 2 in app A1.
                cmd.Parameters.AddWithValue("@tarefa", nro_tarefa ?? "");
                SqlDataReader sqlreader = cmd.ExecuteReader();
                while (sqlreader.Read())
                {
                    // Mapping is the same as in the other reads here, with the same
                    // FormatException on NULL integer columns.
                    Student_scores_App_Task s = new Student_scores_App_Task()
                    {
                        Student_name = "" + sqlreader["Student_name"],
                        Student_number = "" + sqlreader["Student_number"],
                        App_appID = "" + sqlreader["App_appID"],
                        App_Level_level_number = int.Parse("" + sqlreader["App_Level_level_number"]),
                        App_Task_task = int.Parse("" + sqlreader["App_Task_task"]),
                        Student_scores_App_Level_score_date = "" + sqlreader["Student_scores_App_Level_score_date"],
                        task_score = int.Parse("" + sqlreader["task_score"]),
                        task_time = int.Parse("" + sqlreader["task_time"])
                    };
                    scoreList.Add(s);
                }
                this.conn.Close();
            }
            return scoreList;
        }
        /// <summary>
        /// Same check as existeStudent in the level-score controller: true only when exactly one
        /// Student row has this name and number.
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
            // Closing here lets PutScoreTask open the connection for existeApp_Task straight
            // after.
            this.conn.Close();
            if (studentList.Count == 1)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Checks App_Task for the task under the given app and level; both ints are sent as text,
        /// e.g. level 2 and task 5 as "2" and "5".
        /// </summary>
        public Boolean existeApp_Task(string appID, int level_number, int task)
        {
            List<string> app_taskList = new List<string>();

            string nivel = "" + level_number;
            string task_number = "" + task;
            string selectQuery;

            // The task is looked up by app, level and task number together, so the same task
            // number under another level does not count.
            selectQuery = "SELECT task FROM App_Task WHERE App_appID=@appID AND App_Level_level_number=@nivel AND task=@task";
            this.conn.Open();

            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@appID", appID ?? "");
            cmd.Parameters.AddWithValue("@nivel", nivel);
            cmd.Parameters.AddWithValue("@task", task_number);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            // Each row adds its task number; only how many rows came back is used.
            while (sqlreader.Read())
            {
                string num = "" + sqlreader["task"];
                app_taskList.Add(num);
            }
            this.conn.Close();
            // Only one matching row counts as present; none or several give false.
            if (app_taskList.Count == 1)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Looks for the level score that a task score must refer to, matching all five of student
        /// name, number, app, level and score_date; the date is sent as the received text.
        /// </summary>
        public Boolean existeStudent_scores_App_Level(string Student_name, string Student_number, string App_appID, int App_Level_level_number, string score_date)//Primary Keys de Student_scores_App_Level
        {
            List<string> Student_scores_App_LevelList = new List<string>();

            // The level is converted to text as in the other checks.
            string nivel = "" + App_Level_level_number;
            string selectQuery;

            selectQuery = "SELECT score_date FROM Student_scores_App_Level WHERE Student_name=@name AND Student_number=@number AND App_appID=@appID AND App_Level_level_number=@nivel AND score_date=@date";
            this.conn.Open();

            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@name", Student_name ?? "");
            cmd.Parameters.AddWithValue("@number", Student_number ?? "");
            cmd.Parameters.AddWithValue("@appID", App_appID ?? "");
            cmd.Parameters.AddWithValue("@nivel", nivel);
            cmd.Parameters.AddWithValue("@date", score_date ?? "");
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                // Each matching row adds its score_date text; only the row count decides the
                // result.
                string data = "" + sqlreader["score_date"];
                Student_scores_App_LevelList.Add(data);
            }
            this.conn.Close();
            // True for exactly one level score row; a task score whose date matches no recorded
            // level score is refused.
            if (Student_scores_App_LevelList.Count == 1)
            {
                return true;
            }
            return false;

        }

        // PUT: api/score_task
        [HttpPut]
        [Route("api/score_task")]
        public IHttpActionResult PutScoreTask([FromBody]Student_scores_App_Task score_task)
        {
            //testar se Student_name e Student_number existem, App_appID existe e App_Level_level_number existe
            //na tabela App_Level e Student_scores_App_Level e Task
            if (existeStudent(score_task.Student_name, score_task.Student_number)
                && existeApp_Task(score_task.App_appID, score_task.App_Level_level_number, score_task.App_Task_task)
                && existeStudent_scores_App_Level(score_task.Student_name, score_task.Student_number, score_task.App_appID, score_task.App_Level_level_number, score_task.Student_scores_App_Level_score_date))
            {

                // Reached only when all three checks passed; && evaluates them left to right and
                // stops at the first false, so later checks and their connection open and close
                // are skipped.
                string nro_nivel = "" + score_task.App_Level_level_number;
                string nro_tarefa = "" + score_task.App_Task_task;
                // Numeric fields become strings, e.g. level 2, task 5, score 90 and time 30 go as
                // "2", "5", "90" and "30".
                string nota_tarefa = "" + score_task.task_score;
                string tempo_tarefa = "" + score_task.task_time;


                // Student_scores_App_Level_score_date stores the date of the level score found by
                // existeStudent_scores_App_Level, which ties this task score to that level row.
                string insertQuery = "INSERT INTO Student_scores_App_Task (Student_name, Student_number, App_appID, App_Level_level_number, App_Task_task, Student_scores_App_Level_score_date, task_score, task_time) " +
                        "VALUES(@name, @number, @appID, @nivel, @tarefa, @date, @score, @time)";

                // Opened only now, after the last check closed it.
                this.conn.Open();

                SqlCommand cmd = new SqlCommand(insertQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", score_task.Student_name ?? "");
                cmd.Parameters.AddWithValue("@number", score_task.Student_number ?? "");
                cmd.Parameters.AddWithValue("@appID", score_task.App_appID ?? "");
                cmd.Parameters.AddWithValue("@nivel", nro_nivel);
                cmd.Parameters.AddWithValue("@tarefa", nro_tarefa);
                // The level score date is written exactly as it was checked, so the new row refers
                // to the same level score row.
                cmd.Parameters.AddWithValue("@date", score_task.Student_scores_App_Level_score_date ?? "");
                cmd.Parameters.AddWithValue("@score", nota_tarefa);
                cmd.Parameters.AddWithValue("@time", tempo_tarefa);
                try
                {
                    // If the insert throws, finally closes the connection and the exception
                    // propagates instead of an Ok reply.
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    this.conn.Close();
                }

                // HTTP 200 with true: the row was written.
                return Ok(true);
            }

            // Any failed check gives HTTP 200 with false and no write; the reply does not say
            // which check failed.
            return Ok(false);

        }
    }
}
