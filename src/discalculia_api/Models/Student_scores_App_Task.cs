/*
 * Holds one task score: the same student, app and level fields as a level score, plus a task
 * number, the date of the level score it belongs to, the score and the time.
 */
namespace discalculia_api.Models
{
    public class Student_scores_App_Task
    {
        public string Student_name { get; set; }
        public string Student_number { get; set; }
        public string App_appID { get; set; }
        public int App_Level_level_number { get; set; }
        public int App_Task_task { get; set; }
        public string Student_scores_App_Level_score_date { get; set; }
        public int task_score { get; set; }
        public int task_time { get; set; }
    }
}
