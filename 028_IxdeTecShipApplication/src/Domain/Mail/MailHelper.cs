/*
 * Static helpers that turn MimeKit address strings into AddressDto values and read the attachment
 * names out of an EML file. An attachment is named by its content-disposition file name, or else
 * by its content-type name. The approval view and the attachment load use this same rule, so a
 * name from here can be fed back to fetch the part.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using MimeKit;

namespace IxdeTec.Ship.Application.Domain.Mail;

public class MailHelper
{
    /// <summary>
    /// A null or unparsable string gives an empty list, not null. Mailboxes also yields the members
    /// of address groups, so a group becomes its member addresses.
    /// </summary>
    public static IEnumerable<AddressDto?> StringToAddresses(string? addresses)
    {
        List<AddressDto?> destins = [];
        if(addresses != null)
        {
            if (InternetAddressList.TryParse(addresses, out var internetDestins))
            {
                foreach (var internetAddress in internetDestins.Mailboxes)
                {
                    destins.Add(new AddressDto()
                    {
                        Name = internetAddress.Name,
                        Address = internetAddress.Address,
                    });
                }
            }
        }
        return destins;
    }

    /// <summary>
    /// Only a single mailbox is parsed; null or unparsable input gives null.
    /// </summary>
    public static AddressDto? StringToAddress(string? address)
    {
        if (address != null)
        {
            if (MailboxAddress.TryParse(address, out var internetAddress))
            {
                return new AddressDto()
                {
                    Name = internetAddress.Name,
                    Address = internetAddress.Address
                };
            }
        }
        return null;
    }

    /// <summary>
    /// This method takes a filename, opens the file, and gets the attachments from it 
    /// </summary>
    /// <param name="filename">the EML file name</param>
    /// <returns>The list of attachment names if any</returns>
    public static async Task<IEnumerable<string?>?> FilenameToAttachments(string? filename)
    {
        // Both a null file name and any failure to open or parse the file give null, so callers
        // cannot tell "no file" from "bad file". An attachment with neither name yields a null
        // entry in the list.
        if (filename == null)
            return null;

        try
        {
            await using var fStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

            var parser = new MimeParser(fStream);
            var message = await parser.ParseMessageAsync();

            return message.Attachments.Select(x => x.ContentDisposition?.FileName ?? x.ContentType.Name);
        }
        catch
        {
            return null;
        }
        
    }

    
}
