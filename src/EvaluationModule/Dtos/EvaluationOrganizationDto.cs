/*
 * Data carried for an organization in the evaluation module: its id, name, Uic and organization
 * type.
 */
using LanriZa.OrganizationModule;
using System;
using System.Web;

namespace LanriZa.EvaluationModule.Dtos {
    public class EvaluationOrganizationDto {

        public int Id { get; set; }
        public string Name { get; set; }
        public string Uic { get; set; }
        public OrganizationType Type { get; set; }
    }
}
