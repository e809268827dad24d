/*
 * Serves the Student table over HTTP: it lists all students, fetches one by name, lists name and
 * number pairs, and inserts a student when its class exists. Every action opens the controller's
 * single SqlConnection, runs one command, maps the rows and closes the connection again.
 * PutStudent depends on that order: existeTurma must close the connection before the insert opens
 * it, because opening an already open SqlConnection throws.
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
    public class StudentController : ApiController
    {
        private string conString;
        private SqlConnection conn;

        public StudentController()
        {
            // A missing Alunos_Discalculia entry makes the indexer return null, so the constructor
            // fails with a NullReferenceException.
            this.conString = ConfigurationManager.ConnectionStrings["Alunos_Discalculia"].ConnectionString;
            // One connection per controller instance, shared by every method; none of them keeps
            // it open after returning normally.
            this.conn = new SqlConnection(conString);
        }


        [HttpGet]
        [Route("api/student/")]
        public List<Student> GetAllStudents()
        {
            List<Student> studentList = new List<Student>();

            string selectQuery;

            selectQuery = "SELECT * FROM Student";
            this.conn.Open();
            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                // Each column is appended to an empty string, which turns a database NULL into ""
                // rather than DBNull; for age that "" makes int.Parse throw a FormatException.
                Student s = new Student()
                {
                    name = "" + sqlreader["name"],
                    number = "" + sqlreader["number"],
                    age = int.Parse("" + sqlreader["age"]),
                    gender = "" + sqlreader["gender"],
                    Class_classID = "" + sqlreader["Class_classID"]
                };
                studentList.Add(s);
            }
            this.conn.Close();
            return studentList;
        }
        [Route("api/student/{id}/")]
        public Student GetStudent(string id)
        {

            string selectQuery;

            // The route id is compared with the name column, not the number; when several students
            // share that name, only the first row read is returned.
            selectQuery = "SELECT * FROM Student WHERE name=@name";
            this.conn.Open();
            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@name", id ?? "");
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                Student s = new Student()
                {
                    name = "" + sqlreader["name"],
                    number = "" + sqlreader["number"],
                    age = int.Parse("" + sqlreader["age"]),
                    gender = "" + sqlreader["gender"],
                    Class_classID = "" + sqlreader["Class_classID"]
                };
                // Closed here because the return skips the Close after the loop.
                this.conn.Close();
                return s;
            }
            this.conn.Close();
            // No student with that name yields null.
            return null;
        }
        [Route("api/student/ids")]
        public List<string> GetAllIds()
        {
            List<string> studentList = new List<string>();

            string selectQuery;

            selectQuery = "SELECT name,number FROM Student";
            this.conn.Open();
            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                string studNa = "" + sqlreader["name"];
                string studNum = "" + sqlreader["number"];

                // Name and number are joined by a comma, e.g. "abc" and "123" give "abc,123"; the
                // score routes take the same pair joined by an underscore instead.
                studentList.Add(studNa + "," + studNum);
            }
            this.conn.Close();
            return studentList;
        }
        public Boolean existeTurma(string classID)
        {
            List<string> turmaList = new List<string>();

            string selectQuery;

            selectQuery = "SELECT classID FROM Class WHERE classID=@classID";
            this.conn.Open();

            SqlCommand cmd = new SqlCommand(selectQuery, this.conn);
            cmd.Parameters.AddWithValue("@classID", classID ?? "");
            SqlDataReader sqlreader = cmd.ExecuteReader();
            while (sqlreader.Read())
            {
                //Guardar classID
                string turma = "" + sqlreader["classID"];
                turmaList.Add(turma);
            }
            this.conn.Close();
            // True only for exactly one matching class row; zero rows or duplicates give false.
            if (turmaList.Count == 1)
            {
                return true;
            }
            return false;
        }

        // PUT: api/Student
        [HttpPut]
        [Route("api/student/")]
        public IHttpActionResult PutStudent([FromBody]Student student)
        {
            //testar se existe turma na bd.

            if (existeTurma(student.Class_classID))
            {

                string age = "" + student.age;

                string insertQuery = "INSERT INTO Student (name, number, age, gender, Class_classID) " +
                        "VALUES(@name, @number, @age, @gender, @classID)";

                this.conn.Open();

                SqlCommand cmd = new SqlCommand(insertQuery, this.conn);
                cmd.Parameters.AddWithValue("@name", student.name ?? "");
                cmd.Parameters.AddWithValue("@number", student.number ?? "");
                cmd.Parameters.AddWithValue("@age", age);
                cmd.Parameters.AddWithValue("@gender", student.gender ?? "");
                cmd.Parameters.AddWithValue("@classID", student.Class_classID ?? "");
                try
                {
                    // If the insert throws, finally still closes the connection and the exception
                    // leaves the method without reaching Ok(true).
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    this.conn.Close();
                }

                return Ok(true);
            }

            // A missing class answers HTTP 200 with false and writes nothing; success is also 200,
            // with true.
            return Ok(false);



        }
    }
}
