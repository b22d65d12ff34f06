/*
 * A scientist's honour as read from the dissertations register, with ExtractInformation turning it
 * into label-to-text pairs for display. The same three-way choice drives both halves of that
 * method. Degree types come first. A record with SirenaId 0 comes next. Everything else falls to
 * the third case.
 */
using LanriZa.Infrastructure.Configuration;
using System;
using System.Collections.Generic;

namespace LanriZa.RegisterDissertationsIntegrationModule.Models
{
	public class RdEntityData
	{
		public string PersonName { get; set; }

		public string DiplomNumber { get; set; }

		public DateTime DiplomDate { get; set; }

		public string ProtocolNumber { get; set; }

		public DateTime ProtocolDate { get; set; }

		public string DiplomSubject { get; set; }

		public string ProfesionalDirection { get; set; }

		public string ProfesionalDirectionCode { get; set; }
		public string SpecialityName { get; set; }

		public string HonorisName { get; set; }

		public string UniversityName { get; set; }

		public int HonorisType { get; set; }
		public int Type2011 { get; set; }
		public int PersonId { get; set; }
		public int SirenaId { get; set; }
		public int RubricId { get; set; }
		public int SpecialityId { get; set; }
		public int HonorisId { get; set; }

		public static DateTime VAKDateTo = new DateTime(2011, 3, 31);

		/// <summary>
		/// Each path adds only distinct keys, so Add never meets a duplicate; null string
		/// properties are stored as null values or concatenated as empty text.
		/// </summary>
		public Dictionary<string,string> ExtractInformation()
		{
			var result = new Dictionary<string,string>();

			string HonorisTypeOutput;

			var DiplomDateFormated = this.DiplomDate;
			var ProtocolDateFormated = this.ProtocolDate;

			// A degree or external degree takes the first label; otherwise SirenaId decides
			// between the other two, and the same choice is repeated below for the document rows.
			if (HonorisType == (int)HonorisTypeEnum.Degree || HonorisType == (int)HonorisTypeEnum.ExternalDegree)
			{
				HonorisTypeOutput = "Научна степен";
				result.Add(HonorisTypeOutput, HonorisName);
			}
			else 
				if (SirenaId == 0)
			{
				HonorisTypeOutput = "Научно звание";
				result.Add(HonorisTypeOutput, HonorisName);
			}
			else
			{
				HonorisTypeOutput = "Академична длъжност";
				result.Add(HonorisTypeOutput, HonorisName);
			}

			// The research-area rows depend on Type2011: zero with RubricId > 0 adds name and
			// code, nonzero with SpecialityId > 0 adds the speciality; any other combination adds
			// neither.
			if (Type2011 == 0 && RubricId > 0)
			{
				result.Add("Професионално направление", this.ProfesionalDirection);
				result.Add("Професионално направление код", this.ProfesionalDirectionCode);
			}
			else
				if (Type2011 != 0 && SpecialityId > 0)
			{
				result.Add("Научна специалност", this.SpecialityName);
			}



			// Example: a Degree record with Type2011 0 and RubricId 5 ends with six entries, the
			// honour, two direction rows, then diploma, protocol and subject; a DiplomDate of 1
			// June 2015 prints as "01.06.2015".
			if (HonorisType == (int)HonorisTypeEnum.Degree || HonorisType == (int)HonorisTypeEnum.ExternalDegree)
			{
				result.Add("Диплома №/дата", this.DiplomNumber + " / " + DiplomDateFormated.ToString("dd.MM.yyyy") + ", утвърдена с" );
				result.Add("Протокол №/дата", this.ProtocolNumber + " / " + ProtocolDateFormated.ToString("dd.MM.yyyy"));
				result.Add("Тема", this.DiplomSubject);
			}
			else
					if (SirenaId == 0)
			{

				result.Add("Свидетелство №/дата", this.DiplomNumber + " / " + DiplomDateFormated.ToString("dd.MM.yyyy") + ", утвърдено с");
				result.Add("Протокол №/дата", this.ProtocolNumber + " / " + ProtocolDateFormated.ToString("dd.MM.yyyy"));
			}
			else
			{
				// The third case shows an order number and date and the university instead of a
				// protocol row.
				result.Add("Заповед №/дата", this.DiplomNumber + " / " + DiplomDateFormated.ToString("dd.MM.yyyy"));
				result.Add("Висше училище", this.UniversityName);
			}

			return result;
		}
	}
}
