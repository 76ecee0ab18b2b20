using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;
using BranoLin.Client.Domain;

namespace BranoLin.Client.Data;

public class AccessApplication : OpenIddictEntityFrameworkCoreApplication<Guid, AccessAuthorization, AccessToken>
{
	public bool UserActivityAuditEnabled { get; set; }

	public bool UserCreated { get; set; }
}

public class AccessAuthorization : OpenIddictEntityFrameworkCoreAuthorization<Guid, AccessApplication, AccessToken>
{
}

public class AccessScope : OpenIddictEntityFrameworkCoreScope<Guid> { }

/// <summary>
/// Token entity extended with the session it belongs to; the property may be null.
/// </summary>
public class AccessToken : OpenIddictEntityFrameworkCoreToken<Guid, AccessApplication, AccessAuthorization>
{
	public string? SessionId { get; set; }
}

/// <summary>
/// Only the audit log and the Crew.Auth state live here as sets; the OpenIddict entities above are
/// mapped through their own stores.
/// </summary>
public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : DbContext(options)
{
	public DbSet<UserActivity> UserActivities { get; set; }

	/// <summary>The Crew.Auth environments whose keys have been fetched. One row per environment.</summary>
	public DbSet<CrewAuthKeySet> CrewAuthKeySets { get; set; }

	/// <summary>Used subject tokens, kept until they expire so each of them can be spent at most once.</summary>
	public DbSet<UsedSubjectToken> UsedSubjectTokens { get; set; }
}
