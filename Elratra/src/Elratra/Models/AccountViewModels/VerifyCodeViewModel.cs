/*
 * Carries a submitted verification code: Provider and Code are required for model validation,
 * while ReturnUrl and the two remember flags are optional and have display labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Elratra.Models.AccountViewModels
{
    public class VerifyCodeViewModel
    {
        [Required]
        public string Provider { get; set; }

        [Required]
        public string Code { get; set; }

        public string ReturnUrl { get; set; }

        [Display(Name = "Remember this browser?")]
        public bool RememberBrowser { get; set; }

        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }
    }
}
