/*
 * Controller settings bound from the "Controller" section: default product codes, the displayed
 * mode, and a required pool interval.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SolvaRio.Installer
{
    public class ControllerOptions
    {
        public const string SectionName = "Controller";

        public List<string>? Products { get; set; }
        public ControllerMode Mode { get; set; }

        [Required]
        public TimeSpan PoolInterval { get; set; }
    }
}
