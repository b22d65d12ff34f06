/*
 * Contract for portal applications. It stores application text and fetches it back by code,
 * declines an application by id, and lists applications by filter. It also imports an application
 * into a commit for a given lot type and user.
 */
using AbInfrastructure.Register;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.Portal.Application.Dtos;
using System.Collections.Generic;
using System.Net.Http;

namespace LanriZa.Portal.Application
{
    public interface IApplicationService
    {
        string SaveApplicationWithCode(string application);

        string GetByCode(string code);

        LanriZa.Portal.Application.Models.ApplicationWithCode GenerateApplicationWithCode(string application);

        LanriZa.Portal.Application.Models.ApplicationWithCode DeclineApplication(int id);

        Commit ImportApplication(InitialImportLot initialImport, int applicationId, LotTypeEnum? lotType, int userId, HttpRequestMessage request);

        IEnumerable<LanriZa.Portal.Application.Models.ApplicationWithCode> GetApplications(ApplicationFilterDto filter);
    }
}
