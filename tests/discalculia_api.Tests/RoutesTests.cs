/*
 * Sends HTTP requests through an in-memory Web API server to check the student, level score and
 * task score routes. Each test first creates the rows it reads with PUTs and uses its own student
 * name, so tests sharing one database don't step on each other's rows. The tests expect the seed
 * data to contain class 5A and app app1 with levels 1 and 2 but not 3, and task 1 but not 9.
 * Asserted first PUTs return "true" only once, so a rerun needs a new database.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Xunit;

namespace discalculia_api.Tests
{
    // Drives the routes as the program joins them (WebApiConfig.Register), against the SQL Server
    // stand-in on a fresh database loaded with App_Data/Alunos_Discalculia.sql (./test.sh).
    public class RoutesTests
    {
        /// <summary>
        /// One client is shared by every test. It is built once, and its HttpServer handles
        /// requests in memory, so no port is opened.
        /// </summary>
        private static readonly HttpClient client = NewClient();

        private static HttpClient NewClient()
        {
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            return new HttpClient(new HttpServer(config));
        }

        private static string Get(string route)
        {
            // Blocks on .Result. A non-200 status fails here as an assertion, before the body is
            // ever parsed.
            HttpResponseMessage response = client.GetAsync("http://localhost/" + route).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Put(string route, string json)
        {
            // Single quotes become double quotes so the JSON can be written inside C# literals. As
            // a result, a test value can't contain an apostrophe.
            StringContent content = new StringContent(json.Replace('\'', '"'), Encoding.UTF8, "application/json");
            HttpResponseMessage response = client.PutAsync("http://localhost/" + route, content).Result;
            // On success, returns the body, such as "true" or "false". On failure, returns the
            // status name, such as "InternalServerError". That lets the asserts compare both
            // outcomes as plain strings.
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result : response.StatusCode.ToString();
        }

        private static string PutStudent(string name, string classID)
        {
            // The number is always 7, so each student's id in the score routes is the name, an
            // underscore and 7. For example, Leo gives Leo_7.
            return Put("api/student/", "{'name':'" + name + "','number':'7','age':9,'gender':'F','Class_classID':'" + classID + "'}");
        }

        private static string PutLevelScore(string name, int level, string date)
        {
            // The score of 80 and time of 120 are fixed and checked in ReadLevelScores.
            return Put("api/score_level", "{'Student_name':'" + name + "','Student_number':'7','App_appID':'app1','App_Level_level_number':" + level
                + ",'score_date':'" + date + "','level_score':80,'level_time':120}");
        }

        private static string PutTaskScore(string name, int task, string date)
        {
            // The level is always 1, so a task score needs a level-1 level score with the same
            // date to exist first.
            return Put("api/score_task", "{'Student_name':'" + name + "','Student_number':'7','App_appID':'app1','App_Level_level_number':1,'App_Task_task':" + task
                + ",'Student_scores_App_Level_score_date':'" + date + "','task_score':5,'task_time':30}");
        }

        [Fact]
        public void ListStudents()
        {
            PutStudent("Lia", "5A");
            JToken student = JArray.Parse(Get("api/student/")).First(s => (string)s["name"] == "Lia");
            Assert.Equal("Lia", (string)student["name"]);
            Assert.Equal("7", (string)student["number"]);
            Assert.Equal(9, (int)student["age"]);
        }

        [Fact]
        public void GetStudentByNameOrNull()
        {
            PutStudent("Rita", "5A");
            JObject student = JObject.Parse(Get("api/student/Rita/"));
            Assert.Equal("F", (string)student["gender"]);
            Assert.Equal("5A", (string)student["Class_classID"]);
            // An unknown student still gives status 200, with the JSON body null.
            Assert.Equal("null", Get("api/student/Nobody/"));
        }

        [Fact]
        public void ListIdsAsNameCommaNumber()
        {
            PutStudent("Ivo", "5A");
            // Each entry joins name and number with a comma: Ivo and 7 give "Ivo,7".
            Assert.Contains("Ivo,7", JArray.Parse(Get("api/student/ids")).Values<string>());
        }

        [Fact]
        public void RegisterStudentOnlyInAnExistingClass()
        {
            Assert.Equal("true", PutStudent("Ana", "5A"));
            // A duplicate student comes back as a server error rather than false.
            Assert.Equal("InternalServerError", PutStudent("Ana", "5A"));
            Assert.Equal("false", PutStudent("Rui", "9Z"));
            Assert.Equal("null", Get("api/student/Rui/"));
        }

        [Theory]
        [InlineData("api/score_level/")]
        [InlineData("api/score_level/Leo_7/")]
        [InlineData("api/score_level/Leo_7/app1/")]
        [InlineData("api/score_level/Leo_7/app1/2/")]
        public void ReadLevelScores(string route)
        {
            PutStudent("Leo", "5A");
            PutLevelScore("Leo", 2, "2026-12-01");
            // Each route narrows the previous one by student, app and level, and every route still
            // holds Leo's level-2 row. First picks it out among rows left by other tests.
            JToken score = JArray.Parse(Get(route)).First(s => (string)s["Student_name"] == "Leo");
            Assert.Equal(2, (int)score["App_Level_level_number"]);
            Assert.Equal("2026-12-01", (string)score["score_date"]);
            Assert.Equal(80, (int)score["level_score"]);
            Assert.Equal(120, (int)score["level_time"]);
        }

        [Fact]
        public void RecordLevelScoreOnlyForKnownStudentAndAppLevel()
        {
            PutStudent("Eva", "5A");
            Assert.Equal("true", PutLevelScore("Eva", 1, "2026-12-02"));
            Assert.Equal("InternalServerError", PutLevelScore("Eva", 1, "2026-12-02"));
            Assert.Equal("false", PutLevelScore("Nobody", 1, "2026-12-02"));
            // Level 3 does not exist for app1, so the PUT is refused with false.
            Assert.Equal("false", PutLevelScore("Eva", 3, "2026-12-02"));
        }

        [Theory]
        [InlineData("api/score_task/")]
        [InlineData("api/score_task/Gil_7/")]
        [InlineData("api/score_task/Gil_7/app1/")]
        [InlineData("api/score_task/Gil_7/app1/1/")]
        [InlineData("api/score_task/Gil_7/app1/1/2/")]
        public void ReadTaskScores(string route)
        {
            PutStudent("Gil", "5A");
            PutLevelScore("Gil", 1, "2026-12-03");
            PutTaskScore("Gil", 2, "2026-12-03");
            JToken score = JArray.Parse(Get(route)).First(s => (string)s["Student_name"] == "Gil");
            Assert.Equal(2, (int)score["App_Task_task"]);
            Assert.Equal("2026-12-03", (string)score["Student_scores_App_Level_score_date"]);
            Assert.Equal(5, (int)score["task_score"]);
            Assert.Equal(30, (int)score["task_time"]);
        }

        [Fact]
        public void RecordTaskScoreOnlyForKnownTaskAndLevelScore()
        {
            PutStudent("Sara", "5A");
            PutLevelScore("Sara", 1, "2026-12-04");
            Assert.Equal("true", PutTaskScore("Sara", 1, "2026-12-04"));
            Assert.Equal("InternalServerError", PutTaskScore("Sara", 1, "2026-12-04"));
            Assert.Equal("false", PutTaskScore("Sara", 9, "2026-12-04"));
            // No level score exists on the 5th, so a task score dated then is refused.
            Assert.Equal("false", PutTaskScore("Sara", 1, "2026-12-05"));
        }

        [Theory]
        [InlineData("api/score_level/Tom7/")]
        [InlineData("api/score_level/Tom__7/app1/")]
        [InlineData("api/score_task/Tom__7/")]
        [InlineData("api/score_task/Tom7/app1/1/1/")]
        public void IdStudentThatIsNotNameNumberGivesEmptyList(string route)
        {
            PutStudent("Tom", "5A");
            PutLevelScore("Tom", 1, "2026-12-06");
            PutTaskScore("Tom", 1, "2026-12-06");
            // An id with no underscore (Tom7) or two (Tom__7) gives an empty JSON array, not an
            // error, even though Tom's rows exist.
            Assert.Equal("[]", Get(route));
        }
    }
}
