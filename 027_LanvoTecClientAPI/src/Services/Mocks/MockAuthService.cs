/*
 * Implements IAuthService without any calls: both methods return a completed ClientToken with the
 * fixed reference token "access_token" and an Id equal to the current UTC second (0–59).
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Services.Authentication;
using System;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Mocks
{
  public class MockAuthService : IAuthService
  {
    public Task<ClientToken> ForceRefreshClientToken()
    {
      return Task.FromResult(new ClientToken { Id = DateTime.UtcNow.Second, ReferenceToken = "access_token" });
    }

    public Task<ClientToken> GetClientToken()
    {
      return Task.FromResult(new ClientToken { Id = DateTime.UtcNow.Second, ReferenceToken = "access_token" });
    }
  }
}
