namespace Dorrano.Identity.Shared.Dtos{public enum SamlNameIdFormat{Unspecified,EmailAddress,X509SubjectName,Persistent,Transient}}
