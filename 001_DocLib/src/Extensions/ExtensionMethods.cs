/*
 * Reads and writes Word content controls, and reads variable definitions kept in a custom XML
 * part, through the Open XML SDK. Control enumeration starts at the main document part and then
 * walks its header, footer, footnote and endnote parts. Title lookups and value writes both select
 * controls by alias. Methods that take a CtsDocument open its File path read-only for each call
 * and finish their work before the package closes, so no package stays open between calls.
 * Variable configuration is found by the root namespace of a custom XML part, and each matching
 * child element becomes a Variable.
 */
using DocLib.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DocLib.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns every SdtElement anywhere under the part's root, so nested controls appear after
        /// their parents in document order. A part with no loaded root gives an empty list rather
        /// than null.
        /// </summary>
        public static IEnumerable<SdtElement> ContentControlsElements(this OpenXmlPart part)
        {
            if (part == null)
            {
                throw new ArgumentNullException(nameof(part));
            }

            if (part.RootElement != null)
            {
                return part.RootElement.Descendants<SdtElement>().Where(e => e != null);
            }

            return new List<SdtElement>();
        }

        /// <summary>
        /// This is a lazy iterator, so the null check runs only when enumeration starts, and the
        /// document must stay open until enumeration ends. Order is main body, each header part,
        /// each footer part, footnotes, then endnotes.
        /// </summary>
        public static IEnumerable<SdtElement> ContentControlsElements(this WordprocessingDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Without a main document part nothing is yielded, since headers, footers and notes
            // are reached only through it.
            if (document.MainDocumentPart != null &&
                document.MainDocumentPart.ContentControlsElements() != null)
            {
                foreach (var contentControlElement in document.MainDocumentPart.ContentControlsElements())
                {
                    yield return contentControlElement;
                }

                foreach (var headerPart in document.MainDocumentPart.HeaderParts)
                {
                    foreach (var headerContentControlElements in headerPart.ContentControlsElements())
                    {
                        yield return headerContentControlElements;
                    }
                }

                foreach (var footerPart in document.MainDocumentPart.FooterParts)
                {
                    foreach (var footerContentControlElements in footerPart.ContentControlsElements())
                    {
                        yield return footerContentControlElements;
                    }
                }

                if (document.MainDocumentPart.FootnotesPart != null)
                {
                    foreach (var footnoteContentControlElement in document.MainDocumentPart.FootnotesPart.ContentControlsElements())
                    {
                        yield return footnoteContentControlElement;
                    }
                }

                if (document.MainDocumentPart.EndnotesPart != null)
                {
                    foreach (var endnoteContentControlElement in document.MainDocumentPart.EndnotesPart.ContentControlsElements())
                    {
                        yield return endnoteContentControlElement;
                    }
                }
            }
        }

        /// <summary>
        /// Results are materialized before the package is disposed; the elements are detached from
        /// any open document afterwards. Opened read-only, so the file is never rewritten here.
        /// </summary>
        public static IEnumerable<SdtElement> ContentControlsElements(string documentPath)
        {
            var contentControlsElements = new List<SdtElement>();

            // A null path gives an empty list without opening any file.
            if (documentPath == null)
            {
                return contentControlsElements;
            }

            using (var ctsDocument = WordprocessingDocument.Open(documentPath, false))
            {
                // Returning from inside the using block still disposes the package, but only after
                // the list has been fully built.
                contentControlsElements = ctsDocument.ContentControlsElements().ToList();

                return contentControlsElements;
            }
        }

        /// <summary>
        /// A null prefix argument falls back to the default. An empty prefix matches every title,
        /// and controls without an alias give an empty title that matches no non-empty prefix.
        /// </summary>
        public static IEnumerable<string> ContentControlsForVariablesTitles(this CtsDocument ctsDocument, string variableNamePrefix = Constants.DefaultVariableNamePrefix)
        {
            variableNamePrefix ??= Constants.DefaultVariableNamePrefix;
            return ctsDocument
                .ContentControlsTitles()
                .Where(contentControlTitle =>
                {
                    // Both sides are lowered with the invariant culture, so a title 'cpt:Amount'
                    // matches the default prefix 'CPT:'.
                    return contentControlTitle
                    .ToLower(CultureInfo.InvariantCulture)
                    .StartsWith(variableNamePrefix.ToLower(CultureInfo.InvariantCulture));
                });
        }

        /// <summary>
        /// Goes through the path overload, so the file is opened read-only and a null File yields
        /// nothing. Controls without an alias contribute an empty string, so there is one title per
        /// content control.
        /// </summary>
        public static IEnumerable<string> ContentControlsTitles(this CtsDocument ctsDocument)
        {
            return ContentControlsElements(ctsDocument.File).Select(contentControlElement => contentControlElement.GetAlias());
        }

        /// <summary>
        /// Takes the first SdtAlias of the first SdtProperties child. Returns an empty string,
        /// never null, when either element is absent or has no value.
        /// </summary>
        public static string GetAlias(this SdtElement contentControl)
        {
            string alias = string.Empty;

            var contentControlProperties = contentControl.Elements<SdtProperties>().FirstOrDefault();

            if (contentControlProperties != null)
            {
                var sdtAlias = contentControlProperties.Elements<SdtAlias>().FirstOrDefault();

                if (sdtAlias != null &&
                    sdtAlias.Val != null &&
                    sdtAlias.Val.Value != null)
                {
                    alias = sdtAlias.Val.Value;
                }
            }
            return alias;
        }

        /// <summary>
        /// Throws for a null document or a File that does not exist, then opens the file read-only.
        /// Each element becomes a Variable that takes only the attributes it carries; absent ones
        /// keep the Variable defaults. Attributes are looked up without a namespace. If no custom
        /// XML part has the namespace, the result is an empty list.
        /// </summary>
        public static List<Variable> GetConfiguredVariables(
            this CtsDocument ctsDocument,
            string namespaceName = Constants.Xml.DefaultVariablesConfigurationNamespace,
            string variableElementName = Constants.Xml.Elements.VariableElementName)
        {
            if (ctsDocument == null)
            {
                throw new ArgumentNullException(nameof(ctsDocument));
            }

            if (!File.Exists(ctsDocument.File))
            {
                throw new FileNotFoundException(DocLib.Properties.Resources.FileNotFoundExceptionMessage, ctsDocument.File);
            }

            namespaceName = namespaceName ?? Constants.Xml.DefaultVariablesConfigurationNamespace;
            variableElementName = variableElementName ?? Constants.Xml.Elements.VariableElementName;

            List<Variable> variables = new List<Variable>();

            using (var document = WordprocessingDocument.Open(ctsDocument.File, false))
            {
                var variablesCustomXmlPart = document.GetCustomXmlPartForCtsVariables(namespaceName);

                var variablesElements = variablesCustomXmlPart.GetVariablesElements(variableElementName);

                variablesElements.ForEach(element =>
                {
                    var variable = new Variable();

                    var allowMultipleAttribute = element.Attribute(Constants.Xml.Attributes.AllowMultiple);
                    if (allowMultipleAttribute != null)
                    {
                        // The explicit XAttribute-to-bool conversion throws FormatException for
                        // text that is not a valid xs:boolean value, which ends the whole read.
                        variable.IsMultiple = (bool)allowMultipleAttribute;
                    }

                    var displayNameAttribute = element.Attribute(Constants.Xml.Attributes.DisplayName);
                    if (displayNameAttribute != null)
                    {
                        variable.DisplayName = displayNameAttribute.Value;
                    }

                    var linkedAttribute = element.Attribute(Constants.Xml.Attributes.Linked);
                    if (linkedAttribute != null)
                    {
                        variable.IsLinked = (bool)linkedAttribute;
                    }

                    var LinkedVariableAttribute = element.Attribute(Constants.Xml.Attributes.LinkedVariable);
                    if (LinkedVariableAttribute != null)
                    {
                        variable.LinkedVariable = LinkedVariableAttribute.Value;
                    }

                    var nameAttribute = element.Attribute(Constants.Xml.Attributes.Name);
                    if (nameAttribute != null)
                    {
                        variable.Name = nameAttribute.Value;
                    }

                    variables.Add(variable);
                });
            }
            return variables;
        }

        /// <summary>
        /// Keeps aliases that equal the name, or that begin with the name plus '[', ignoring case.
        /// For 'Amount', the aliases 'Amount', 'amount' and 'Amount[0]' match, but 'AmountTotal'
        /// does not. Repeated aliases are each added, and a null document or File gives an empty
        /// list.
        /// </summary>
        public static List<string> GetContentControlsForVariable(this CtsDocument ctsDocument, string variableName)
        {
            var contentControlsNames = new List<string>();

            if (ctsDocument == null || ctsDocument.File == null)
            {
                return contentControlsNames;
            }

            using (var document = WordprocessingDocument.Open(ctsDocument.File, false))
            {
                var contentControlsElements = document.ContentControlsElements().Cast<SdtElement>().ToList();

                foreach (var contentControl in contentControlsElements)
                {
                    var alias = contentControl.GetAlias();

                    if (alias.ToLower(CultureInfo.InvariantCulture) == variableName.ToLower(CultureInfo.InvariantCulture) ||
                        alias.ToLowerInvariant().StartsWith((variableName + Constants.IndexStart).ToLowerInvariant()))
                    {
                        contentControlsNames.Add(alias);
                    }
                }
            }

            return contentControlsNames;
        }

        /// <summary>
        /// A null variable or a blank Name gives an empty list before any file is opened. Otherwise
        /// matching uses Name as in the string overload.
        /// </summary>
        public static List<string> GetContentControlsForVariable(this CtsDocument ctsDocument, Variable variable)
        {
            if (variable == null ||
                string.IsNullOrWhiteSpace(variable.Name))
            {
                return new List<string>();
            }

            return ctsDocument.GetContentControlsForVariable(variable.Name);
        }

        /// <summary>
        /// Returns the first custom XML part of the main document whose root element namespace
        /// equals namespaceName exactly. Returns null when there is no main part or no part
        /// matches.
        /// </summary>
        public static CustomXmlPart? GetCustomXmlPartForCtsVariables(
            this WordprocessingDocument ctsDocument,
            string namespaceName = Constants.Xml.DefaultVariablesConfigurationNamespace)
        {
            if (ctsDocument == null)
            {
                throw new ArgumentNullException(nameof(ctsDocument));
            }

            namespaceName = namespaceName ?? Constants.Xml.DefaultVariablesConfigurationNamespace;

            var customXmlParts = ctsDocument.MainDocumentPart?.CustomXmlParts.OfType<CustomXmlPart>().ToList();

            if (customXmlParts == null)
            {
                return null;
            }

            // Where combined with FirstOrDefault stops at the first match, so later parts are
            // never loaded. XDocument.Load throws if a part examined before the match holds
            // invalid XML.
            var variablesCustomXmlPart = customXmlParts.Where(customXmlPart =>
            {
                using var stream = customXmlPart.GetStream(FileMode.Open, FileAccess.Read);
                var doc = XDocument.Load(stream);

                var namespaceValue = doc.Root?.Name.NamespaceName;

                return (namespaceValue == namespaceName);
            }).FirstOrDefault();

            return variablesCustomXmlPart;
        }

        /// <summary>
        /// Finds the entry named variableName, then returns the Name of the first linked variable
        /// whose LinkedVariable points back to it. With A and B, where B.IsLinked is true and
        /// B.LinkedVariable is 'A', asking for 'A' gives 'B'. Names are compared case-sensitively,
        /// and an empty string means no match.
        /// </summary>
        public static string GetLinkedVariableName(this List<Variable> variables, string variableName)
        {
            string linkedVariable = string.Empty;

            if (variables != null && !string.IsNullOrWhiteSpace(variableName))
            {
                var thisVariable = variables.FirstOrDefault(variable => variable.Name == variableName);

                if (thisVariable != null)
                {
                    var possibleLinkedVariable = variables.FirstOrDefault(variable =>
                    {
                        return variable.IsLinked && variable.LinkedVariable == thisVariable.Name;
                    });

                    if (possibleLinkedVariable != null &&
                        possibleLinkedVariable.Name != null)
                    {
                        linkedVariable = possibleLinkedVariable.Name;
                    }
                }
            }
            return linkedVariable;
        }

        /// <summary>
        /// Only direct children of the root are checked, by local name alone, so nested elements
        /// and namespaces are ignored. A null part gives an empty list.
        /// </summary>
        public static List<XElement> GetVariablesElements(this CustomXmlPart variablesCustomXmlPart, string variableElementName = Constants.Xml.Elements.VariableElementName)
        {
            variableElementName = variableElementName ?? Constants.Xml.Elements.VariableElementName;

            if (variablesCustomXmlPart == null)
            {
                return new List<XElement>();
            }

            using var stream = variablesCustomXmlPart.GetStream(FileMode.Open, FileAccess.Read);
            var variablesXmlDocument = XDocument.Load(stream);

            if (variablesXmlDocument.Root == null)
            {
                return new List<XElement>();
            }

            var variablesElements = variablesXmlDocument.Root.Elements().Where(element => element.Name.LocalName == variableElementName).ToList();

            return variablesElements;
        }

        /// <summary>
        /// Opens the file for editing once, applies each (title, value) pair in list order and
        /// saves once. When a title repeats, the later value wins because each write replaces the
        /// earlier content.
        /// </summary>
        public static void WriteContentControlsValues(this string documentPath, List<(string, string)> contentControlsValues)
        {
            using (var document = WordprocessingDocument.Open(documentPath, true))
            {
                contentControlsValues.ForEach(titleValueMap =>
                {
                    document.WriteContentControlValue(titleValueMap.Item1, titleValueMap.Item2);
                });
                document.Save();
            }
        }

        /// <summary>
        /// Writes to every control whose alias equals the title exactly, case-sensitively, across
        /// body, headers, footers and notes. A null value writes an empty string. Removing
        /// ShowingPlaceholder stops Word from treating the new content as placeholder text.
        /// </summary>
        public static void WriteContentControlValue(this WordprocessingDocument document, string contentControlTitle, string variableValue)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (contentControlTitle == null)
            {
                throw new ArgumentNullException(nameof(contentControlTitle));
            }

            if (variableValue == null)
            {
                variableValue = string.Empty;
            }

            // Matches are collected first so the tree is not changed while the lazy enumeration is
            // still walking it.
            var contentControlElements = document.ContentControlsElements()
                .Where(contentControlElement => contentControlElement.GetAlias() == contentControlTitle)
                .ToList();

            contentControlElements.ForEach(contentControl =>
            {
                contentControl.SdtProperties?.RemoveAllChildren<ShowingPlaceholder>();

                if (contentControl is SdtBlock)
                {
                    // A block control's content is replaced by one new paragraph holding one
                    // unformatted run, so earlier paragraphs, tables and formatting inside it are
                    // removed.
                    OpenXmlElement contentControlDescendant = contentControl.Descendants<SdtContentBlock>().FirstOrDefault() ?? new SdtContentBlock();

                    contentControlDescendant.RemoveAllChildren();

                    contentControlDescendant.Append(new Paragraph(new Run(new Text(variableValue))));
                }

                if (contentControl is SdtCell)
                {
                    // A cell control keeps its first paragraph, run and text element, deletes the
                    // rest and sets the remaining text, so existing formatting survives. A cell
                    // with paragraphs 'a' and 'b' ends as one paragraph holding the value. First()
                    // throws InvalidOperationException if there is no cell content or no Text
                    // element.
                    if (contentControl.Descendants<SdtContentCell>().First().Descendants<Paragraph>().Count() > 1)
                    {
                        contentControl.Descendants<SdtContentCell>().First().Descendants<Paragraph>().Skip(1).ToList().ForEach(paragraph => paragraph.Remove());
                    }

                    if (contentControl.Descendants<SdtContentCell>().First().Descendants<Run>().Count() > 1)
                    {
                        contentControl.Descendants<SdtContentCell>().First().Descendants<Run>().Skip(1).ToList().ForEach(run => run.Remove());
                    }

                    if (contentControl.Descendants<SdtContentCell>().First().Descendants<Text>().Count() > 1)
                    {
                        contentControl.Descendants<SdtContentCell>().First().Descendants<Text>().Skip(1).ToList().ForEach(text => text.Remove());
                    }
                    contentControl.Descendants<SdtContentCell>().First().Descendants<Text>().First().Text = variableValue;
                }

                if (contentControl is SdtRun)
                {
                    // An inline control is emptied and given one unformatted run with the value,
                    // so any run properties are dropped.
                    OpenXmlElement contentControlDescendant = contentControl.Descendants<SdtContentRun>().FirstOrDefault() ?? new SdtContentRun();

                    contentControlDescendant.RemoveAllChildren();

                    contentControlDescendant.Append(new Run(new Text(variableValue)));
                }
            });
        }
    }
}
