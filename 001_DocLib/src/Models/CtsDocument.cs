/*
 * Pairs a document file path with lists for its content control titles and configured variables.
 */
using System.Collections.Generic;

namespace DocLib.Models
{
    public class CtsDocument
    {
        public List<string> ContentControls { get; } = new List<string>();
        public string File { get; set; } = string.Empty;
        public List<Variable> Variables { get; } = new List<Variable>();
    }
}
