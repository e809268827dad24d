/*
 * Holds one level score: a student, named by name and number, plus an app, a level number, the
 * date as text, the score and the time.
 */
namespace discalculia_api.Models
{
    public class Student_scores_App_Level
    {
        public string Student_name { get; set; }
        public string Student_number { get; set; }
        public string App_appID { get; set; }
        public int App_Level_level_number { get; set; }
        public string score_date { get; set; }
        public int level_score { get; set; }
        public int level_time { get; set; }
    }
}
