/*
 * Plain data holders: User keeps login and email strings, and UserButton is a Button carrying user
 * details and an enabled flag.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    public class User
    {
        public User()
        {
        }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
    }
    class UserButton:Button
    {
        public UserButton()
        {
        }

        public bool UserIsEnabled { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
    }
}
