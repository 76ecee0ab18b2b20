/*
 * Validation attribute that rejects a value unless the IsValidIp4Address string extension accepts
 * it, reporting the offending value.
 */
using IxdeTec.Ship.API.Extensions;
using System.ComponentModel.DataAnnotations;

namespace IxdeTec.Ship.API.Validators.Shared
{
    public class IsValidIpV4Address : ValidationAttribute
    {
        #region Protected Methods

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A value that is not a string throws on the cast.
            return !((string)value).IsValidIp4Address() ? new ValidationResult($"'{value}' must be a valid IP address.") : ValidationResult.Success;
        }

        #endregion
    }
}
