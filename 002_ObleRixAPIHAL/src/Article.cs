/*
 * Abstract base for an article's number, index, designation and description, all with internal
 * setters.
 */
namespace ObleRix.API.HAL
{
    public abstract class Article
    {
        public int ArticleNumber { get; internal set; }

        public byte ArticleIndex { get; internal set; }

        public string ArticleDesignation { get; internal set; }

        public string ArticleDescription { get; internal set; }
    }
}
