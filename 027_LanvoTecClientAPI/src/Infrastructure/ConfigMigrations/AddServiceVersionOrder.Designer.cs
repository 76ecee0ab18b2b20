#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace LanvoTec.Client.API.Infrastructure.ConfigMigrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::LanvoTec.Client.API.Infrastructure.ConfigContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20191011113641_AddServiceVersionOrder")]
    partial class AddServiceVersionOrder
    {
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {

            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ClientToken", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ReferenceToken");

                    b.HasKey("Id");

                    b.ToTable("Token");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Config", b =>
                {
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<System.DateTime>("Created");

                    b.Property<byte[]>("Data");

                    b.HasKey("ServiceName");

                    b.ToTable("Configs");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Installation", b =>
                {
                    b.Property<string>("Identity")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BlobStorageLocation");

                    b.Property<string>("Name");

                    b.Property<string>("OsArch");

                    b.Property<string>("OsDescription");

                    b.Property<string>("OsType");

                    b.Property<string>("Password");

                    b.Property<bool>("RuntimeReported");

                    b.HasKey("Identity");

                    b.ToTable("Installation");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b =>
                {
                    b.Property<string>("ServiceName")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("InstallationIdentity");

                    b.Property<System.DateTime>("LastUpdated");

                    b.Property<bool>("Reported");

                    b.Property<string>("Version");

                    b.HasKey("ServiceName");

                    b.HasIndex("InstallationIdentity");

                    b.ToTable("ServiceVersions");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder", b =>
                {
                    b.Property<System.Guid>("ServiceVersionOrderId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Finished");

                    b.HasKey("ServiceVersionOrderId");

                    b.ToTable("ServiceVersionOrders");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Error");

                    b.Property<bool>("Finished");

                    b.Property<string>("InstallerPath");

                    b.Property<string>("ServiceName");

                    b.Property<System.Guid?>("ServiceVersionOrderId");

                    b.Property<string>("SetUpLink");

                    b.Property<string>("Type");

                    b.Property<string>("Version");

                    b.HasKey("Id");

                    b.HasIndex("ServiceVersionOrderId");

                    b.ToTable("Updates");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersion", b =>
                {
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.Installation", "Installation")
                        .WithMany("Services")
                        .HasForeignKey("InstallationIdentity");
                });

            modelBuilder.Entity("LanvoTec.Client.API.Infrastructure.Entities.Update", b =>
                {
                    b.HasOne("LanvoTec.Client.API.Infrastructure.Entities.ServiceVersionOrder")
                        .WithMany("Updates")
                        .HasForeignKey("ServiceVersionOrderId");
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore 1591
