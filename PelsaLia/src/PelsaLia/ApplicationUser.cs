using Microsoft.AspNetCore.Identity;

namespace PelsaLia
{
    /// <summary>
    /// A user of the web console, stored by ASP.NET Core Identity.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
    }
}
