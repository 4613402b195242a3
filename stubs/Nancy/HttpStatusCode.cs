// Stand-in for Nancy 1.x (Nancy.HttpStatusCode): only the codes the repository's files and the host return.
namespace Nancy
{
    /// <summary>
    /// HTTP status codes; the value of each member is its numeric code.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        TooManyRequests = 429,
        InternalServerError = 500,
    }
}
