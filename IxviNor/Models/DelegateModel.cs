/*
 * A plain data class holding a delegate's identifier, title, name parts, contact details and
 * position, all as strings.
 */
namespace IxviNor.Models
{
    public class DelegateModel
    {
        public string DelegateID { get; set; }
        public string Title { get; set; }
        public string F_Name { get; set; }
        public string L_Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Position { get; set; }
    }
}
