using System;
using System.Collections.Generic;

namespace LanriZa.Ems.Models
{
    /// <summary>
    /// Correspondent on documents. The person-name fields apply to citizens and foreigners, while
    /// Name applies to legal entities.
    /// </summary>
    public class Correspondent
    {
        public Correspondent()
        {
            CorrespondentContacts = new List<CorrespondentContact>();
        }
        public int CorrespondentId { get; set; }

        /// <summary>
        /// Maps the unsaved key 0 to null, so a new correspondent has no Id. For example,
        /// CorrespondentId 0 gives null and 15 gives 15.
        /// </summary>
        public int? Id
        {
            get
            {
                return CorrespondentId == 0
                    ? new int?()
                    : CorrespondentId;
            }
        }

        public CorrespondentType CorrespondentType { get; set; }

        public int? CorrespondentGroupId { get; set; }

        public CorrespondentGroup CorrespondentGroup { get; set; }

        /// <summary>
        /// Име на кореспондента в случай, че типа на кореспондента е лицето.
        /// Използва се за лица, които не са търговци. 
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Презиме на кореспондента в случай, че типа на кореспондента е лицето.
        /// Използва се за лица, които не са търговци. 
        /// </summary>
        public string MiddleName { get; set; }

        /// <summary>
        /// Фамилия на кореспондента в случай, че типа на кореспондента е лицето.
        /// Използва се за лица, които не са търговци. 
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// ЕГН на кореспондента в случай, че типа на кореспондента е лицето.
        /// </summary>
        public string BgCitizenUIN { get; set; }

        /// <summary>
        /// ЛНЧ на кореспондента в случай, че типа на кореспондента е лицето.
        /// </summary>
        public string ForeignerUIN { get; set; }

        /// <summary>
        /// Тип на ЛНЧ на кореспондента в случай, че типа на кореспондента е лицето.
        /// </summary>
        public string ForeignerUINType { get; set; }

        /// <summary>
        /// Рождена дата на кореспондента в случай, че типа на кореспондента е лицето.
        /// </summary>
        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// Име на системния кореспондент
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// ЕИК на търговеца и ЕИК от кредитен регистър
        /// </summary>
        public string Uin { get; set; }

        #region Foreign Legal Entities

        /// <summary>
        /// Име на юридическо лице в чужбина
        /// </summary>
        public string LegalEntityName { get; set; }

        /// <summary>
        /// Булстат към кредитен регистър
        /// </summary>
        public string LegalEntityBulstat { get; set; }

        /// <summary>
        /// Име на кредитен регистър
        /// </summary>
        public string LegalEntityRegisterName { get; set; }

        /// <summary>
        /// Регистрационен номер в кредитен регистър
        /// </summary>
        public string LegalEntityRegisterNumber { get; set; }

        /// <summary>
        /// Друга информация за юридически лица
        /// </summary>
        public string LegalEntityOtherData { get; set; }
        #endregion

        /// <summary>
        /// Id на държавата в случай, че кореспондентът е чужд.
        /// </summary>
        public int? CountryId { get; set; }

        public Country Country { get; set; }

        /// <summary>
        /// Населено място в случай, че кореспондентът е чужд.
        /// </summary>
        public string ForeignerSettlement { get; set; }

        /// <summary>
        /// Пощенски код на контактен адрес
        /// </summary>
        public string ContactPostCode { get; set; }

        /// <summary>
        /// Контактен адрес
        /// </summary>
        public string ContactAddress { get; set; }

        /// <summary>
        /// Пощенска кутия
        /// </summary>
        public string ContactPostOfficeBox { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        public string ContactPhone { get; set; }

        /// <summary>
        /// Факс
        /// </summary>
        public string ContactFax { get; set; }

        /// <summary>
        /// Код на област
        /// </summary>
        public int? ContactDistrictId { get; set; }

        public District District { get; set; }

        /// <summary>
        /// Код на адм. район
        /// </summary>
        public int? ContactMunicipalityId { get; set; }

        public Municipality Municipality { get; set; }

        /// <summary>
        /// Код на населено място от Н16
        /// </summary>
        public int? ContactSettlementId { get; set; }

        public Settlement Settlement { get; set; }
        public ICollection<CorrespondentContact> CorrespondentContacts { get; set; }
        public int? DocsExchangeProviderId { get; set; }
        public EGovDocExchangeProvider DocsExchangeProvider { get; set; }
        public DateTime? ModifyDate { get; set; }
        public int? ModifyUserId { get; set; }
        public string Alias { get; set; }
        public bool IsActive { get; set; }
        public int? AdditionalInfo { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Joins the name and the identifier with one space. For a foreigner the identifier is
        /// empty, so the result ends in a space. A null part concatenates as empty text.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return GetCorrespondentName() + " " + GetCorrespondentIdentifier();
            }
        }

        /// <summary>
        /// Име на кореспондент за показване в интерфейс.
        /// За физически лица се съставя от имената, за юридически лица се връща името.
        /// </summary>
        /// <returns></returns>
        public string GetCorrespondentName()
        {
            // Stays empty for any type not listed in the switch.
            string result = string.Empty;

            switch (this.CorrespondentType)
            {
                case CorrespondentType.BulgarianCitizen:
                case CorrespondentType.Foreigner:
                    // Parts that are blank or whitespace are skipped, and a space is added only
                    // between parts that are present. For example, first "A", middle blank and
                    // last "C" gives "A C", not "A  C".
                    if (!string.IsNullOrWhiteSpace(this.FirstName))
                        result += this.FirstName;
                    if (!string.IsNullOrWhiteSpace(this.MiddleName))
                    {
                        if (!string.IsNullOrEmpty(result))
                            result += " ";
                        result += this.MiddleName;
                    }
                    if (!string.IsNullOrWhiteSpace(this.LastName))
                    {
                        if (!string.IsNullOrEmpty(result))
                            result += " ";
                        result += this.LastName;
                    }
                    break;

                case CorrespondentType.LegalEntity:
                case CorrespondentType.ForeignLegalEntity:
                    // Returns Name as it stands, which may be null.
                    result = this.Name;
                    break;

                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Citizens and local legal entities use Uin, and foreign legal entities use the register
        /// name. Foreigners and any other type get an empty string.
        /// </summary>
        public string GetCorrespondentIdentifier()
        {
            string result = string.Empty;

            switch (this.CorrespondentType)
            {
                case CorrespondentType.BulgarianCitizen:
                    result = this.Uin;
                    break;

                case CorrespondentType.LegalEntity:
                    result = this.Uin;
                    break;

                case CorrespondentType.ForeignLegalEntity:
                    result = this.LegalEntityRegisterName;
                    break;

                default:
                    break;
            }

            return result;
        }
    }
}
