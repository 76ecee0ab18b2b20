namespace Dorrano.Identity.Shared.Dtos{public enum HostingType{Cloud,OnPrem}}
