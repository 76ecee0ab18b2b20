/*
 * Plain data holders describing the host operating system and the runtime framework, with no
 * behaviour of their own.
 */
using System;
using Microsoft.Extensions.Options;

namespace LanvoTec.Client.API.Services.Base
{
    public class OsInfo
    {
        public string Type { get; set; }
        public string Arch { get; set; }
        public string Description { get; set; }
        public string ProductName { get; set; }
    }

    public class FrameworkInfo
    {
        public string Name { get; set; }
        public string Arch { get; set; }
    }
}
