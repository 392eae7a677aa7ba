/*
 * Data holder for a title plus minimum and maximum character counts.
 */
namespace PosInterface
{
    public class PosInquiryTitleResponseModel
    {
        public string Title { get; set; }
        public int MinimumCharacter { get; set; }
        public int MaximumCharacter { get; set; }
    }
}
