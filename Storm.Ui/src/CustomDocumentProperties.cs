using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Storm.Ui;

namespace Storm.Ui
{
    /// <summary>
    /// Extension methods for COM interop with Excel workbooks and worksheets.
    /// </summary>
    internal static class CustomDocumentProperties
    {
        #region Custom Workbook Properties

        /// <summary>
        /// Gets the names of all custom properties in the workbook.
        /// </summary>
        public static HashSet<string> GetCustomProperties(this Workbook workbook)
        {
            var documentProperties = (Microsoft.Office.Core.DocumentProperties)workbook.CustomDocumentProperties;
            var result = new HashSet<string>();

            foreach (Microsoft.Office.Core.DocumentProperty prop in documentProperties)
            {
                result.Add(prop.Name);
            }

            return result;
        }

        /// <summary>
        /// Gets the value of a custom workbook property.
        /// </summary>
        /// <param name="workbook">The workbook to get the property from.</param>
        /// <param name="name">The name of the property.</param>
        public static int? GetCustomProperty(this Workbook workbook, string name)
        {
            try
            {
                var docProps = (Microsoft.Office.Core.DocumentProperties)workbook.CustomDocumentProperties;
                Microsoft.Office.Core.DocumentProperty property = docProps[name];

                if (property.Type == Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeNumber)
                {
                    return (int?)property.Value;
                }

                if (property.Type == Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString)
                {
                    return int.Parse(property.Value);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a custom workbook property. Creates it if it doesn't exist.
        /// </summary>
        /// <param name="workbook">The workbook.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value to set.</param>
        public static void SetCustomProperty(this Workbook workbook, string name, int value)
        {
            var documentProperties = (Microsoft.Office.Core.DocumentProperties)workbook.CustomDocumentProperties;

            if (!GetCustomProperties(workbook).Contains(name))
            {
                documentProperties.Add(name, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeNumber, value, Type.Missing);
            }
            else
            {
                documentProperties[name].Value = value;
            }
        }
        #endregion
        #region Custom Worksheet Properties

        /// <summary>
        /// Gets the value of a custom worksheet property.
        /// </summary>
        /// <param name="sheet">The worksheet to get the property from.</param>
        /// <param name="name">The name of the property.</param>
        public static object GetCustomProperty(this Worksheet sheet, string name)
        {
            foreach (CustomProperty property in sheet.CustomProperties)
            {
                if (property.Name == name)
                {
                    return property.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the names of all custom properties in the worksheet.
        /// </summary>
        public static HashSet<string> GetCustomProperties(this Worksheet sheet)
        {
            var customProperties = sheet.CustomProperties;
            var result = new HashSet<string>();

            foreach (CustomProperty prop in customProperties)
            {
                result.Add(prop.Name);
            }

            return result;
        }

        /// <summary>
        /// Sets a custom worksheet property. Creates it if it doesn't exist.
        /// </summary>
        /// <param name="sheet">The worksheet.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value to set.</param>
        public static void SetCustomProperty(this Worksheet sheet, string name, int value)
        {
            var customProperties = sheet.CustomProperties;

            if (!GetCustomProperties(sheet).Contains(name))
            {
                customProperties.Add(name, value);
            }
            else
            {
                foreach (CustomProperty property in customProperties)
                {
                    if (property.Name == name)
                    {
                        property.Value = value;
                    }
                }
            }
        }
        #endregion
    }
}
