namespace Brarovo.Front.Api.MiriZo.Http
{
    public static class UrlHelper
    {
        /// <summary>
        /// Joins the two parts with exactly one slash: "http://a/" and "/api/x" give "http://a/api/x".
        /// </summary>
        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            return baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');
        }
    }
}
