/*
 * A Guid-keyed batch of Update entries with a finished flag, a retry count and error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class ServiceVersionOrder
{
    [Key]
    public Guid ServiceVersionOrderId { get; set; }
    public bool Finished { get; set; }
    public int RetryCount { get; set; }
    public string ErrorText { get; set; }
    public ICollection<Update> Updates { get; set; }
}
