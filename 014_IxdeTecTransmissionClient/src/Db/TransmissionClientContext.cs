/*
 * Entity Framework context for the client's local database, with one set per record type: auth
 * tokens, files to upload, ship info, files to download and the activity log. Table names, keys,
 * required columns and indexes come from the per-type configuration classes applied when the model
 * is built.
 */
using IxdeTec.Transmission.Client.Db.Auth;
using IxdeTec.Transmission.Client.Db.Download;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using IxdeTec.Transmission.Client.Db.ShipInfo;
using IxdeTec.Transmission.Client.Db.Upload;
using Microsoft.EntityFrameworkCore;

namespace IxdeTec.Transmission.Client.Db
{
    public class TransmissionClientContext : DbContext
    {
        /// <summary>
        /// The provider and connection come entirely from the options, as in the SQLite setup of
        /// the design-time factory.
        /// </summary>
        public TransmissionClientContext(DbContextOptions options)
            : base(options) { }

        public virtual DbSet<AuthRecord> AuthRecords { get; set; }
        public virtual DbSet<FileToUploadRecord> FilesToUploadRecords { get; set; }
        public virtual DbSet<ShipInfoRecord> ShipInfoRecords { get; set; }
        public virtual DbSet<FileToDownloadRecord> FileToDownloadRecords { get; set; }
        public virtual DbSet<IcmActivityRecord> IcmActivityRecords { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.ApplyConfiguration(new AuthRecordConfiguration());
            builder.ApplyConfiguration(new FileToUploadRecordConfiguration());
            builder.ApplyConfiguration(new ShipInfoConfiguration());
            builder.ApplyConfiguration(new FileToDownloadRecordConfiguration());
            builder.ApplyConfiguration(new IcmActivityConfiguration());

            base.OnModelCreating(builder);
        }
    }
}
