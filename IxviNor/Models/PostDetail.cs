namespace IxviNor.Models
{
    /// <summary>
    /// One newsletter in the News list. PDFUrl is empty when the newsletter has no PDF.
    /// </summary>
    public class PostDetail
    {
        public string Title { get; set; }
        public string Date { get; set; }
        public string PDFUrl { get; set; }
    }
}
