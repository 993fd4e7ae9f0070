/*
 * Holds a status, an error code, a message and an untyped data payload.
 */
namespace SkyTaskClient.Https.Models
{
    public class DataResult
    {
        public int Status { get; set; }

        public string Error_code { get; set; }

        public string msg { get; set; }

        public object Data { get; set; }
    }
}
