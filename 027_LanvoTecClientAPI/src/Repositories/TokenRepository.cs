/*
 * Keeps a single client token row in ConfigContext: GetToken reads it, SetToken replaces every
 * existing row with the given token, and RemoveTokenAsync deletes all rows. Like the installation
 * lookup, GetToken clears the table and returns null when more than one row is found, so a later
 * SetToken starts from an empty table.
 */
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Repositories
{
    public class TokenRepository
    {
        private readonly ConfigContext _context;

        public TokenRepository(ConfigContext context)
        {
            _context = context;
        }

        public async Task<ClientToken?> GetToken()
        {
            try
            {
                var configuration = await _context.Token.SingleOrDefaultAsync();
                return configuration;
            }
            catch (InvalidOperationException ex)
            {
                // Always clear data in the database and return a null reference, this way the post_install can
                // be started again and repair actions can be triggered
                _context.Token.RemoveRange(await _context.Token.ToArrayAsync());
                await _context.SaveChangesAsync();
                return null;
            }
        }

        public async Task SetToken(ClientToken token)
        {
            // The removal and the insert go out in one save, so the table ends up holding just the
            // new token.
            _context.Token.RemoveRange(await _context.Token.ToArrayAsync());
            await _context.Token.AddAsync(token);
            await _context.SaveChangesAsync();
        }

        public async Task RemoveTokenAsync()
        {
            _context.Token.RemoveRange(await _context.Token.ToArrayAsync());
            await _context.SaveChangesAsync();
        }
    }
}
