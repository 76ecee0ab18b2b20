/*
 * Serves the Account gRPC service by overriding the generated base methods. Each override turns a
 * protobuf request into an application query or command, awaits it, and copies the result field by
 * field into a protobuf reply. The GetAccountDetails lookup by email or username is the first step
 * for authentication, hire lookup and both password flows, so an unknown account ends those calls
 * early. Failures surface in two ways: some methods throw RpcException with a status code, others
 * return a reply carrying an error message or a validity flag. The class keeps no state beyond its
 * two injected dependencies, so calls are independent and need no order.
 */
using Access.Client.Shared;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Domain.Hire.Me.Command;
using IxdeTec.Ship.Application.Domain.Login.Queries;
using IxdeTec.Ship.Application.Domain.Password.Commands;
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries;
using IxdeTec.Ship.Application.Domain.PasswordPolicy.Queries;
using IxdeTec.Ship.Application.Domain.Webmail.Queries;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Dtos.Password;
using IxdeTec.Ship.Application.Dtos.Password.ResetPassword;
using IxdeTec.Ship.Application.Infrastructure;
using DotNext.Collections.Generic;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using MediatR;
using Mapster;
using IxdeTec.Ship.Application.Domain.Hire.Me.Queries;

namespace IxdeTec.Ship.API.Grpc
{
    public class AccountBaseImpl : Access.Client.Shared.Account.AccountBase
    {
        /// <summary>
        /// Every RPC except RegisterHire sends its work through this mediator; RegisterHire calls
        /// the hire service directly and receives a result-or-error tuple.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly TryCreateHireService _tryCreateHireService;

        public AccountBaseImpl(IMediator mediator, TryCreateHireService tryCreateHireService)
        {
            _mediator = mediator;
            _tryCreateHireService = tryCreateHireService;
        }

        public override async Task<AuthenticationReply> Authenticate(AuthenticationRequest request, ServerCallContext context)
        {
            var loginResult = await _mediator.Send(new LoginQuery
            {
                Username = request.Username,
                Password = request.Password
            });

            // All four rejection results share one Unauthenticated status and message, so a caller
            // cannot tell a wrong password from a group, role or unvalidated-email rejection.
            if (loginResult.LoginResult is LoginResult.InvalidCredentials or LoginResult.InvalidGroup or LoginResult.InvalidRoles or LoginResult.EmailNotValidated)
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid email or password"));

            // Kept apart from the rejections above so the caller gets PermissionDenied rather than
            // Unauthenticated for an account with direct login turned off.
            if (loginResult.LoginResult == LoginResult.DirectLoginForbidden)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Direct login is disabled for this ship account"));

            // ForceChangePassword still counts as a login; the reply passes the account's
            // ForceChangePassword flag on, and the caller decides what to do with it.
            if (loginResult.LoginResult is LoginResult.Success or LoginResult.ForceChangePassword)
            {
                // The account is looked up again by the request's username, because the login
                // result only carries the app-password creator fields used below.
                var account = await _mediator.Send(new GetAccountDetails(request.Username));

                // A login that succeeded but whose account cannot be found yields a reply with
                // nothing set, the same shape as the final else branch.
                if (account is null)
                    return new AuthenticationReply();

                // Protobuf string fields reject null on assignment, hence the ?? "" on optional
                // values; app-password fields fall back to 0 and "" when the login did not come
                // through an app password.
                var response = new AuthenticationReply
                {
                    SuccessfulAuthenticationReply = new SuccessfulAuthenticationReply
                    {
                        AppPasswordAccountId = loginResult.AppPasswordCreatorAccountId ?? 0,
                        AppPasswordAccountEmail = loginResult.AppPasswordCreatorAccountEmail ?? "",
                        AccountDto = new AccountDetails
                        {
                            Id = account.Id,
                            Email = account.Email,
                            IsStationary = account.IsStationary,
                            Name = account.Name,
                            Rank = account.Rank ?? "",
                            HasHire = account.HasHire,
                            ForceChangePassword = account.ForceChangePassword,
                        }
                    }
                };

                // Repeated protobuf fields are read-only properties, so lists are filled after
                // construction with AddAll rather than assigned.
                response.SuccessfulAuthenticationReply.AccountDto.UserFields
                    .AddAll(account.UserFields);

                response.SuccessfulAuthenticationReply.AccountDto.GroupIds
                    .AddAll(account.GroupIds);

                return response;
            }
            else
                return new AuthenticationReply();

        }

        /// <summary>
        /// Unlike the authentication reply, this one also carries ProvisioningPassword, coalesced
        /// to "" when absent.
        /// </summary>
        public override async Task<GetAccountDetailsReply> GetAccountDetails(GetAccountDetailsRequest request, ServerCallContext context)
        {
            var account = await _mediator.Send(new GetAccountDetails(request.Email));

            // An unknown email is not an error here; the reply simply has no AccountDto.
            if (account is null)
                return new GetAccountDetailsReply();

            var response = new GetAccountDetailsReply
            {
                AccountDto = new AccountDetails
                {
                    Id = account.Id,
                    Email = account.Email,
                    Name = account.Name,
                    Rank = account.Rank ?? "",
                    ProvisioningPassword = account.ProvisioningPassword ?? "",
                    HasHire = account.HasHire,
                    IsStationary = account.IsStationary,
                    ForceChangePassword = account.ForceChangePassword
                }
            };

            response.AccountDto.GroupIds.AddAll(account.GroupIds);
            response.AccountDto.UserFields.AddAll(account.UserFields);

            return response;
        }

        public override async Task<GetAccountRolesReply> GetAccountRoles(GetAccountRolesRequest request, ServerCallContext context)
        {
            var roles = await _mediator.Send(new GetAccountRoles(request.AccountId));

            // The collection initializer calls Add on the repeated field with the projected
            // sequence, adding every role in the order the query returned them.
            return new GetAccountRolesReply
            {
                AccountRoles =
                {
                    roles.Select(x => new AccountRoleDto
                        {
                            AccountId = x.AccountId,
                            Email = x.Email,
                            Name = x.Name
                        }
                    )
                }
            };
        }

        public override async Task<GetAccountHireReply> GetAccountHire(GetAccountHireRequest request, ServerCallContext context) 
        {
            var account = await _mediator.Send(new GetAccountDetails(request.Username));

            // ValidAccount = false is the only signal for an unknown username; no exception is
            // thrown.
            if (account is null)
                return new GetAccountHireReply { ValidAccount = false };

            // Stationary accounts return before any hire lookup, so their replies leave the dates
            // unset and Status at its default.
            if (account.IsStationary)
                return new GetAccountHireReply { ValidAccount = true, IsStationary = true, Email = account.Email, AccountId = account.Id };

            // The hire query is keyed by the account id resolved above, not by the username in the
            // request.
            var hire = await _mediator.Send(new GetMyHireQuery { UserId = account.Id });

            if (hire is not null)
            {
                var reply = new GetAccountHireReply
                {
                    IsStationary = account.IsStationary,
                    FromDate = Timestamp.FromDateTime(DateTime.SpecifyKind(hire.FromDate, DateTimeKind.Utc)),
                    ToDate = Timestamp.FromDateTime(DateTime.SpecifyKind(hire.ToDate, DateTimeKind.Utc)),
                    Status = (HireStatus)hire.Status,
                    ValidAccount = true,
                    Email = account.Email,
                    AccountId = account.Id
                };

                return reply;
            }
            else 
            {
                // A valid, non-stationary account without a hire is reported explicitly as
                // HireStatus.None with no dates.
                var reply = new GetAccountHireReply
                {
                    ValidAccount = true,
                    Status = HireStatus.None,
                    Email = account.Email,
                    AccountId = account.Id
                };

                return reply;
            }
            
        }

        public override async Task<ListAccountDetailsReply> ListAccountDetails(ListAccountDetailsRequest request, ServerCallContext context)
        {
            // The group ids from the request are passed straight through as the filter; which
            // accounts match is decided by the query handler.
            var accounts = await _mediator.Send(new GetAccountsDetailsQuery 
                { AccountGroupIds = request.GroupIds });

            var response = new ListAccountDetailsReply();

            response.AccountDtos.AddAll(
                accounts.Select(x =>
                {
                    // Each account is mapped the same way as in GetAccountDetails, including
                    // ProvisioningPassword, and its group ids and user fields are copied into the
                    // new message's repeated fields.
                    var details = new AccountDetails
                    {
                        Id = x.Id,
                        Email = x.Email,
                        Name = x.Name,
                        Rank = x.Rank ?? "",
                        ProvisioningPassword = x.ProvisioningPassword ?? "",
                        HasHire = x.HasHire,
                        IsStationary = x.IsStationary,
                        ForceChangePassword = x.ForceChangePassword,
                    };
                    details.GroupIds.AddAll(x.GroupIds);
                    details.UserFields.AddAll(x.UserFields);
                    return details;
                })
            );

            return response;
        }

        public override async Task<ListAccountsReply> ListAccounts(ListAccountsRequest request, ServerCallContext context)
        {
            var accounts = await _mediator.Send(new GetAccountsWithGroupsQuery());

            var response = new ListAccountsReply();

            response.AccountDtos.AddAll(
                accounts.Select(x =>
                {
                    // This lighter DTO holds only id, email, name, rank and group ids, with no
                    // password or hire data.
                    var dto = new AccountDto
                    {
                        AccountId = x.Id,
                        Email = x.Email,
                        Name = x.Name,
                        Rank = x.Rank ?? "",
                    };
                    dto.GroupIds.AddAll(x.GroupIds);
                    return dto;
                })
            );

            return response;
        }

        public override async Task<ListDisabledOrDeletedAccountsReply> ListDisabledOrDeletedAccounts(ListDisabledOrDeletedAccountsRequest request, ServerCallContext context) 
        {
            var accountIds = await _mediator.Send(new GetDisabledOrDeletedAccountsQuery(), context.CancellationToken);

            // The initializer adds every returned id to the repeated AccountIds field in one call.
            return new ListDisabledOrDeletedAccountsReply
            {
                AccountIds = { accountIds }
            };
        }

        public override async Task<GetAccountPasswordPolicyReply> GetAccountPasswordPolicy(
            GetAccountPasswordPolicyRequest request, ServerCallContext context)
        {
            var policy = await _mediator.Send(new GetPasswordPolicyQuery());

            // Mapster builds the reply by matching member names between the policy result and the
            // reply type.
            return policy.Adapt<GetAccountPasswordPolicyReply>();
        }

        public override async Task<ChangeAccountPasswordReply> ChangeAccountPassword(
            ChangeAccountPasswordRequest request, ServerCallContext context)
        {
            var account = await _mediator.Send(new GetAccountDetails(request.Username));

            // Both precondition failures are returned inside the reply as
            // FailedChangeAccountPasswordReply, while RequestPasswordChange throws for the same
            // checks.
            if (account is null)
                return new ChangeAccountPasswordReply
                {
                    FailedChangeAccountPasswordReply = new() { ErrorMessage = "Invalid user" }
                };

            if (account.CannotChangePassword)
                return new ChangeAccountPasswordReply
                {
                    FailedChangeAccountPasswordReply = new() { ErrorMessage = "User is not allowed to change password" }
                };

            // The command is built so the old password is not checked, the new one must meet the
            // password policy, and the force-change flag is cleared.
            var result = await _mediator.Send(new ChangePasswordCommand
            {
                Email = request.Username,
                NewPassword = request.NewPassword,
                VerifyOldPwd = false,
                ValidatePasswordPolicy = true,
                ResetForceChangePassword = true
            });

            // A null result from the command means success; any other result supplies the error
            // message for the failed reply.
            if (result is null)
                return new ChangeAccountPasswordReply
                {
                    SuccessfulChangeAccountPasswordReply = new()
                };
            else
                return new ChangeAccountPasswordReply
                {
                    FailedChangeAccountPasswordReply = new() { ErrorMessage = result.Message }
                };
        }

        public override async Task<VerifyAliasReply> VerifyAlias(VerifyAliasRequest request, ServerCallContext context)
        {
            // The result is a plain boolean placed directly into the reply; how an alias is judged
            // valid is left to the query.
            var valid = await _mediator.Send(new VerifyAliasQuery(request.AuthenticatedAsEmail, request.Alias),
                context.CancellationToken);

            return new VerifyAliasReply()
            {
                Valid = valid
            };
        }

        public override async Task<Empty> RequestPasswordChange(RequestPasswordChangeRequest request, ServerCallContext context)
        {
            // This method reports every failure by throwing PermissionDenied, so a successful call
            // returns only Empty.
            var account = await _mediator.Send(new GetAccountDetails(request.Email));

            if (account is null)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Invalid user"));

            if (account.CannotChangePassword)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "User is not allowed to change password"));

            var result = await _mediator.Send(new RequestResetPasswordCommand
            {
                Email = request.Email
            });

            // A non-null result from the reset request is an error whose message becomes the
            // status detail.
            if (result is not null)
                throw new RpcException(new Status(StatusCode.PermissionDenied, result.Message));

            return new Empty();
        }

        public override async Task<GetApproversOfRequestResetReply> GetApproversOfRequestResetPassword(GetApproversOfRequestResetPasswordRequest request, ServerCallContext context)
        {
            var names = await _mediator.Send(new ApproversOfRequestResetPasswordQuery(), context.CancellationToken);
            // Names are added to the repeated field in one call, in the order the query returned
            // them.
            return new GetApproversOfRequestResetReply
            {
                Names =
                {
                    names
                }
            };
        }

        public override async Task<GetWebmailAccessReply> GetWebmailAccess(GetWebmailAccessRequest request, ServerCallContext context)
        {
            // Only the account id is filled in on the UserDto; the query returns null when access
            // is allowed and an error object otherwise.
            var error = await _mediator.Send(new GetWebmailAccessQuery
            {
                User = new UserDto
                {
                    Id = request.AccountId
                }
            });

            if (error is not null)
            {
                return new GetWebmailAccessReply
                {
                    HasAccess = false,
                    ErrorMessage = error.Message
                };
            }

            return new GetWebmailAccessReply
            {
                HasAccess = true
            };
        }

        public override async Task<RegisterHireReply> RegisterHire(RegisterHireRequest request, ServerCallContext context)
        {
            // ToDateTime on a protobuf Timestamp yields a UTC DateTime, so the hire end date
            // reaches the service in UTC.
            var toDate = request.ToDate.ToDateTime();

            var (hire, err) = await _tryCreateHireService.Handle(
                new TryCreateHireCommand(request.AccountId, toDate),
                context.CancellationToken);

            // Any error from the hire service becomes an Internal status; when no error is
            // returned, hire is used as present.
            if (err is not null)
                throw new RpcException(new Status(StatusCode.Internal, err.Message));

            // As in GetAccountHire, the stored dates are marked UTC before conversion and the
            // status is cast numerically to HireStatus.
            return new RegisterHireReply
            {
                FromDate = Timestamp.FromDateTime(DateTime.SpecifyKind(hire.FromDate, DateTimeKind.Utc)),
                ToDate = Timestamp.FromDateTime(DateTime.SpecifyKind(hire.ToDate, DateTimeKind.Utc)),
                HireId = hire.Id,
                Status = (HireStatus)hire.Status
            };
        }

    }
}
