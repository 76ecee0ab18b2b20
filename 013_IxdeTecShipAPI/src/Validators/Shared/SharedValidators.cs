/*
 * Provides reusable checks for ports, IPv4 addresses and lists, CIDR ranges, hostnames, MAC
 * addresses, digit counts, string length and database existence. Private predicates hold the
 * rules, and the FluentValidation extensions wrap them with Must or MustAsync plus a message built
 * on the {PropertyValue} placeholder. Existence and active-hire checks go through MediatR queries.
 * SharedValidatorFuncs runs the same id check outside FluentValidation and returns an ErrorResult
 * instead of a bool.
 */
using IxdeTec.Ship.API.Extensions;
using IxdeTec.Ship.Application.Domain.Hire.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Domain.Shared.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Text.RegularExpressions;

namespace IxdeTec.Ship.API.Validators.Shared
{
    public static class SharedValidators
    {
        #region Private Fields

        /// <summary>
        /// Inclusive bounds shared by both PortIsValid overloads and the IsValidPort messages, so 0
        /// and 65536 are rejected.
        /// </summary>
        private static readonly int _portMin = 1;
        private static readonly int _portMax = 65535;

        #endregion

        #region Private Methods

        private static bool PortIsValid(int port) => port >= _portMin && port <= _portMax;

        /// <summary>
        /// A missing optional port counts as valid, and only a supplied value is range-checked.
        /// </summary>
        private static bool PortIsValid(int? port) => port == null || (port >= _portMin && port <= _portMax);

        private static bool IPV4IsValid(string ip)
        {
            // Requiring exactly three dots rejects short forms such as "10", which
            // IPAddress.TryParse alone would accept; null falls through to false.
            if (ip != null)
            {
                // Quick check to see if we can parse the address as an ip address.
                if (ip.Count(c => c == '.') == 3 && IPAddress.TryParse(ip, out _))
                    return true;
                return false;
            }

            return !true;
        }

        private static bool CommaSeparatedIPV4IsValid(string ips)
        {
            // Null or empty input is treated as valid, so an optional list may be left out.
            if (ips?.Length > 0)
            {
                return !ips.Split(',', ';').Any((ip) => !IPV4IsValid(ip));
            }
            return true;
        }

        private static bool IPRangeValid(string ipRange)
        {
            if (ipRange == null) return false;
            var parts = ipRange.Split('/');
            bool cidrValid = true,
                 ipValid = IPV4IsValid(parts[0]);

            if (parts.Length == 2)
            {
                if (int.TryParse(parts[1], out int mask))
                {
                    cidrValid = mask >= 0 && mask <= 32;
                }
                else
                {
                    // A mask that does not parse as an integer fails at once.
                    return false;
                }
            }

            // Two or more slashes produce three or more parts, which are rejected here.
            return ipValid && cidrValid && parts.Length < 3;
        }

        private static bool HostNameValid(string hostName)
        {
            // Each dot-separated label is letters, digits and hyphens and neither starts nor ends
            // with a hyphen. Label length is not limited, and an empty string fails.
            string pattern = @"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(hostName);
        }

        private static bool MacAddressValid(string mac)
        {
            // Six hex pairs, each optionally preceded by ':' or '-', so "AABBCCDDEEFF",
            // "AA:BB:CC:DD:EE:FF" and mixed separators all match.
            string pattern = @"^(?:[:-]?[a-fA-F0-9]{2}){6}$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(mac);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Input made only of digits and punctuation is judged as IPv4, and anything with a letter
        /// as a hostname. So "1.2.3" fails rather than passing as a hostname, and an empty string
        /// goes to the IPv4 check and fails.
        /// </summary>
        public static bool IpOrHostValid(string hostName) => hostName.All(c => c >= '0' && c <= '9' || char.IsPunctuation(c)) ? IPV4IsValid(hostName) : HostNameValid(hostName);

        #endregion

        #region FluentValidation Extensions

        public static IRuleBuilderOptions<TMediator, TValue> MaxDigits<TMediator, TValue>(
            this IRuleBuilder<TMediator, TValue> ruleBuilder, int numDigits)
        {
            // Null passes; otherwise the value is converted to long and must lie in [0,
            // 10^numDigits). For example, numDigits 3 accepts 999 and rejects 1000 and -1.
            return ruleBuilder.Must(value => value is null || Convert.ToInt64(value) >= 0 && Convert.ToInt64(value) < Math.Pow(10, numDigits))
                .WithMessage($"'{{PropertyValue}}' must have at most '{numDigits}' digits.");
        }

        public static IRuleBuilderOptions<T, int> IsValidPort<T>(this IRuleBuilder<T, int> rulebuilder)
        {
            return rulebuilder.Must(PortIsValid)
                           .WithMessage($"'{{PropertyValue}}' must be a value between {_portMin} and {_portMax}.");
        }

        public static IRuleBuilderOptions<T, int?> IsValidPort<T>(this IRuleBuilder<T, int?> rulebuilder)
        {
            return rulebuilder.Must(PortIsValid)
                           .WithMessage($"'{{PropertyValue}}' must be a value between {_portMin} and {_portMax}.");
        }

        public static IRuleBuilderOptions<T, string> IsValidIpV4Address<T>(this IRuleBuilder<T, string> rulebuilder)
        {
            return rulebuilder.Must(IPV4IsValid)
                .WithMessage($"'{{PropertyValue}}' must be a valid IP address.");
        }

        public static IRuleBuilderOptions<T, string> IsValidIpRange<T>(this IRuleBuilder<T, string> rulebuilder)
        {
            return rulebuilder.Must(IPRangeValid)
                .WithMessage($"'{{PropertyValue}}' must have a valid IP range.");
        }

        public static IRuleBuilderOptions<T, string> IsValidCommaSeparatedIpV4Address<T>(this IRuleBuilder<T, string> rulebuilder)
        {
            return rulebuilder.Must(CommaSeparatedIPV4IsValid)
                .WithMessage($"'{{PropertyValue}}' must be a comma separated list of valid IP ranges.");
        }

        public static IRuleBuilderOptions<T, string> IsValidIpOrHost<T>(this IRuleBuilder<T, string> rulebuilder)
        {
            return rulebuilder.Must(IpOrHostValid)
                           .WithMessage("'{PropertyValue}' must be a valid IP address or valid hostname.");
        }

        public static IRuleBuilderOptions<T, string> MaxLengthMessage<T>(
            this IRuleBuilder<T, string> ruleBuilder, int length)
        {
            return ruleBuilder
                .Must((_, name, context) =>
                {
                    if (name is not null)
                    {
                        // Supplies the actual length as {Value} for the failure message.
                        context.MessageFormatter.AppendArgument("Value", name.Length);
                    }
                    return name is null || name.Length <= length;
                })
                .WithState(_ => length)
                .WithMessage($"'{{Value}}' length cannot exceed '{length}' characters.");
        }

        public static IRuleBuilderOptions<TMediator, TValue> IdExistsInTable<TMediator, TValue>(this IRuleBuilder<TMediator, TValue> rulebuilder, IMediator mediator, TablePrimaryKeyPairing tableInfo)
        {
            // A null id fails without sending the query; otherwise the id is converted to long and
            // the query's boolean result decides.
            return rulebuilder.MustAsync(async (id, cancellationToken) => id is not null && await mediator.Send(new IdExistsInTableQuery()
            {
                TableInfo = tableInfo,
                ColumnValue = Convert.ToInt64(id)
            }, cancellationToken)).WithMessage("'{PropertyValue}' does not exist.");
        }

        public static IRuleBuilderOptions<TMediator, long> ActiveHireValidator<TMediator>(this IRuleBuilder<TMediator, long> rulebuilder, IMediator mediator)
        {
            return rulebuilder.MustAsync(async (id, cancellationToken) =>
            {
                // Passes only when the query reports an active hire for this id, used as the user
                // id.
                var res = await mediator.Send(new CheckActiveHireQuery()
                {
                    UserId = id
                }, cancellationToken);
                return res;
            }).WithMessage("'{PropertyValue}' has no active hire.");
        }

        public static IRuleBuilderOptions<T, string> IsAValidMacAddress<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.Must(MacAddressValid).WithMessage("The Mac address must be a valid address");
        }
        #endregion
    }

    public class SharedValidatorFuncs
    {
        /// <summary>
        /// Returns null when the row exists, so callers treat null as success and any ErrorResult
        /// as a 400 with the message under the "id" key.
        /// </summary>
        public static async Task<ErrorResult?> IdExistsInTable<T>(long id, IMediator mediator, CancellationToken cancellationToken) where T : TablePrimaryKeyPairing, new()
        {
            var res = await mediator.Send(new IdExistsInTableQuery()
            {
                TableInfo = new T(),
                ColumnValue = Convert.ToInt64(id)
            }, cancellationToken);
            return res ? null : new ErrorResult(StatusCodes.Status400BadRequest, null, new Dictionary<string, string[]>() { { "id", new string[] { $"'{id}' does not exist." } } });
        }

        /// <summary>
        /// Runs the same check as the overload above, but keys the error by the supplied name.
        /// </summary>
        public static async Task<ErrorResult?> IdExistsInTable<T>(long id, string name, IMediator mediator, CancellationToken cancellationToken) where T : TablePrimaryKeyPairing, new()
        {
            var res = await mediator.Send(new IdExistsInTableQuery()
            {
                TableInfo = new T(),
                ColumnValue = Convert.ToInt64(id)
            }, cancellationToken);
            return res ? null : new ErrorResult(StatusCodes.Status400BadRequest, null, new Dictionary<string, string[]>() { { name, new string[] { $"'{id}' does not exist." } } });
        }
    }
}
