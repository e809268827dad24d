/*
 * Holds one student's fields; request and response JSON use these property names exactly as
 * written.
 */
namespace discalculia_api.Models
{
    public class Student
    {
        public string name { get; set; }
        public string number { get; set; }
        public int age { get; set; }
        public string gender { get; set; }
        public string Class_classID { get; set; }
    }
}
