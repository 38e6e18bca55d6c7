namespace Ellevo.Data
{
    public enum ArticleTypeEnum
    {
        Undefined = 0,
        /// <summary>
        /// Text p/audio article
        /// </summary>
        Text = 1,
        /// <summary>
        /// HTML single page article
        /// </summary>
        HTML = 2,
        /// <summary>
        /// PDF p/design article
        /// </summary>
        PDF = 3
    }
}
