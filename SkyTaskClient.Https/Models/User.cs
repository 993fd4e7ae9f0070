/*
 * Holds the logged-in user's nickname, avatar, token and Cid value.
 */
namespace SkyTaskClient.Https.Models
{
    /// <summary>
    /// 登录用户信息
    /// </summary>
    public class User
    {
        public string Nickname { get; set; }

        public string Avatar { get; set; }

        public string Token { get; set; }

        public int Cid { get; set; }
    }
}
