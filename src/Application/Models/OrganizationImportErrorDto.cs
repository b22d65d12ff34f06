/*
 * Describes one organization import error: an optional error kind and a message text built by the
 * helper methods.
 */
namespace LanriZa.Application.Models
{
    public class OrganizationImportErrorDto
    {
        public OrganizationImportErrorType? ErrorType { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Only sets Text, so ErrorType must be assigned separately; string.Format renders a null
        /// id as an empty placeholder.
        /// </summary>
        public void CreateTextForPartNotFound(string partName, int? initialPartId)
        {
            Text = string.Format("Не е намерен {0}, с номер {1} за партидата", partName, initialPartId);
        }

        public void CreateTextForNomCodeNotFound(string nomenclatureName, string code)
        {
            Text = $"Номенклатура {nomenclatureName}, с код {code} не е намерена";
        }

        public void CreateTextForCommitNotFound(string commitName, int? number)
        {
            Text = string.Format("Партида {0}, с номер {1} не е намерена", commitName, number);
        }
    }
}
