/*
 * Holds one context menu entry: integer type and group codes, a label, and target paths.
 */
using System;
using System.Collections.Generic;

namespace TorneTor.CommunicationService.Model
{
    public class ContextMenuAction
    {
        public int Type { get; set; }
        public int Group { get; set; }
        public string Label { get; set; }
        public IEnumerable<string> Paths { get; set; }
    }
}
