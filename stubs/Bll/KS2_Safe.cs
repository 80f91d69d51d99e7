// Stand-in for the application server's business class that issues the PDD page code.
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Kingshop.NewBll
{
    public static class KS2_Safe
    {
        /// <summary>
        /// The page code of a user: the first 16 hex digits of the MD5 of "pagecode:" and the user id.
        /// </summary>
        public static string PddGetPageCode(string userId)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes("pagecode:" + userId));
                StringBuilder pageCode = new StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    pageCode.Append(hash[i].ToString("x2"));
                }
                return pageCode.ToString();
            }
        }
    }
}
