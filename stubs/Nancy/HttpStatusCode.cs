// Stand-in for Nancy 1.x (Nancy.HttpStatusCode): only the codes the repository's files return.
namespace Nancy
{
    /// <summary>
    /// HTTP status codes; the value of each member is its numeric code.
    /// </summary>
    public enum HttpStatusCode
    {
        BadRequest = 400,
        Unauthorized = 401,
    }
}
