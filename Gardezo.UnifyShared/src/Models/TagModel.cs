namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// One tag of a test.
    /// </summary>
    public class TagModel
    {
        public TagModel(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; }
    }
}
