/*
 * Produces a scientist's public preview by calling a remote portal with the commit's LotId,
 * reading the JSON reply and mapping it into the preview models. The preview therefore reflects
 * the remote data rather than the local commit's parts. The mapping copies basic, correspondence,
 * academic rank, academic title, honorable title, language, other and publication data. It splits
 * titles into current and occupied by IsCurrent and gives ranks from the VAC register fixed
 * organization names. A non-success status yields null, while a failure in deserializing or
 * mapping is reported through DomainValidator. The class also tells the base service which related
 * entities to eager-load with scientist commits.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Portal.Preview.Models.Scientist;
using LanriZa.Portal.PublicSearch.RasDtos;
using LanriZa.ScientistModule;
using LanriZa.Services;
using Newtonsoft.Json;
using LanriZa.OrganizationModule;
using LanriZa.Infrastructure.Configuration;
using LanriZa.ScientistModule.Models;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// Plugs scientist-specific steps into the generic base service: how a preview is built from a
    /// commit and which includes a commit query needs.
    /// </summary>
    public class ScientistPortalService : BasePortalService<ScientistCommit, ScientistPreview>
    {
        public ScientistPortalService(CustomLogicService customLogicService, RisDbContext context) : base(context)
        {
        }

        /// <summary>
        /// Only commit.LotId is read. For LotId 42, the request goes to the configured rasPortal
        /// URL followed by /api/reg/Public/Rnd/PersonPreview/42. There are three outcomes: a mapped
        /// preview on success, null when the remote status is not a success code, and a validator
        /// call with the cannot-deserialize code when reading or mapping the reply throws.
        /// </summary>
        protected override ScientistPreview CreatePreview(ScientistCommit commit)
        {
            var validator = new DomainValidator();

            // The client lives only for this call and is disposed when the using block ends,
            // including on the returns inside it.
            using (var client = new HttpClient())
            {
                // The base address comes from the Urls configuration entry named rasPortal, and
                // the commit's LotId is appended as the last path segment.
                var uriBuilder = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["rasPortal"]}/api/reg/Public/Rnd/PersonPreview/{commit.LotId}");
                NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
                uriBuilder.Query = query.ToString();
                var url = uriBuilder.ToString();

                // The request goes out with an empty Accept header list.
                client.DefaultRequestHeaders.Accept.Clear();
                // GetAsync and ReadAsStringAsync are waited on with Result, so this method blocks
                // until the remote portal answers. Errors from the request itself are outside the
                // try below and propagate to the caller.
                var scientistResponse = client.GetAsync(url).Result;

                // Any non-success code, for example 404, skips deserialization and falls through
                // to the final return null.
                if (scientistResponse.IsSuccessStatusCode)
                {
                    var scientistRndContent = scientistResponse.Content.ReadAsStringAsync().Result;

                    // The try covers both deserialization and the mapping call. An exception
                    // thrown while mapping, such as one caused by a missing section in the reply,
                    // is reported with the same deserialize error code.
                    try
                    {
                        var scientistRndDto = JsonConvert.DeserializeObject<ScientistCommitFromRasDto>(scientistRndContent);
                        return ScientistRndDtoToScientistCommit(scientistRndDto);
                    }
                    catch (Exception)
                    {
                        // The caught exception itself is discarded; only the error code reaches
                        // the validator.
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                        return null;
                    }
                }
            }

            // Reached only when the response status was not a success code.
            return null;
        }

        /// <summary>
        /// Builds the preview entirely from the reply object, with no database access, in a fixed
        /// order: basic data, correspondence, academic ranks, academic titles, honorable titles,
        /// then the final assembly. ScientistBasic, Correspondence, AcademicRanks, AcademicTitles
        /// and HonorableTitles are read without null checks, so the reply must contain each of
        /// them. If one is missing, the read throws, and CreatePreview turns that into the
        /// deserialize error.
        /// </summary>
        private ScientistPreview ScientistRndDtoToScientistCommit(ScientistCommitFromRasDto scientistRndDto)
        {
            // Only name, alternative name, gender and citizenship are copied into the new
            // ScientistBasic; every other field keeps its default. The lot number comes from the
            // reply's basic section.
            var scientistBasicPreview = new ScientistBasicPreview()
            {
                ScientistBasic = new ScientistBasic()
                {
                    Name = scientistRndDto.ScientistBasic.Name,
                    NameAlt = scientistRndDto.ScientistBasic.NameAlt,

                    Gender = scientistRndDto.ScientistBasic.Gender,
                    Citizenship = scientistRndDto.ScientistBasic.Citizenship
                },

                ScientistLotNumber = scientistRndDto.ScientistBasic.LotNumber
            };

            // Each correspondence field is copied one to one, with no lookup or formatting.
            var scientistCorrespondence = new ScientistCorrespondence()
            {
                Country = scientistRndDto.Correspondence.Country,
                District = scientistRndDto.Correspondence.District,
                Municipality = scientistRndDto.Correspondence.Municipality,
                Settlement = scientistRndDto.Correspondence.Settlement,
                PostCode = scientistRndDto.Correspondence.PostCode,
                Phone = scientistRndDto.Correspondence.Phone,
                Fax = scientistRndDto.Correspondence.Fax,
                Email = scientistRndDto.Correspondence.Email
            };

            // Stays empty when the reply lists no ranks, so the preview gets a list rather than
            // null.
            var scientistRndAcademicRankPreviews = new List<ScientistAcademicRankPreview>();
            if (scientistRndDto.AcademicRanks.Any())
            {
                foreach (var academicRank in scientistRndDto.AcademicRanks)
                {
                    // The rank's nested AcademicRank is read without a null check, so every rank
                    // in the reply needs it. Only the inner rank's OrganizationLotId is set. The
                    // preview's own OrganizationLotId stays 0 and its OrganizationBasic stays
                    // null.
                    var scientistRndAcademicRankPreview = new ScientistAcademicRankPreview()
                    {
                        ScientistAcademicRank = new ScientistAcademicRank()
                        {
                            AcademicRank = new AcademicRank()
                            {
                                Name = academicRank.AcademicRank.Name,
                                NameAlt = academicRank.AcademicRank.NameAlt
                            },
                            DiplomaNum = academicRank.DiplomaNum,
                            DiplomaDate = academicRank.DiplomaDate,
                            Country = academicRank.Country,
                            AcademicRankOrganization = academicRank.AcademicRankOrganization,
                            AcademicRankOrganizationAlt = academicRank.AcademicRankOrganizationAlt,
                            ScienceSpecialty = academicRank.ScienceSpecialty,
                            ScienceSpecialtyAlt = academicRank.ScienceSpecialtyAlt,
                            OrganizationLotId = academicRank.OrganizationLotId,
                            InstitutionRegisterType = academicRank.InstitutionRegisterType
                        }
                    };

                    // For ranks from the VAC register, the organization names sent in the reply
                    // are replaced by this fixed pair of names. Other register types keep the
                    // names from the reply.
                    if (academicRank.InstitutionRegisterType == InstitutionRegisterTypeEnum.VAC)
                    {
                        scientistRndAcademicRankPreview.ScientistAcademicRank.AcademicRankOrganization = "Висша атестационна комисия";
                        scientistRndAcademicRankPreview.ScientistAcademicRank.AcademicRankOrganizationAlt = "Higher Attestation Commission";
                    }

                    scientistRndAcademicRankPreviews.Add(scientistRndAcademicRankPreview);
                }
            }

            // Titles are sorted into these two lists as they are read, keeping the reply's order
            // within each list.
            var occupiedAcademicTitlePreviews = new List<ScientistAcademicTitlePreview>();
            var academicTitlePreviews = new List<ScientistAcademicTitlePreview>();

            if (scientistRndDto.AcademicTitles.Any())
            {
                foreach (var academicTitle in scientistRndDto.AcademicTitles)
                {
                    // Title, organization and faculty data use null-conditional reads, so a
                    // missing piece yields null names instead of an exception. Both
                    // OrganizationBasic objects are always created, so a consumer sees a non-null
                    // object with null names when the reply lacks the organization or faculty. The
                    // preview's own OrganizationLotId is not set and stays 0.
                    var scientistAcademicTitlePreview = new ScientistAcademicTitlePreview()
                    {
                        ScientistAcademicTitle = new ScientistAcademicTitle()
                        {
                            AcademicTitle = new AcademicTitle()
                            {
                                Name = academicTitle.AcademicTitle?.Name,
                                NameAlt = academicTitle.AcademicTitle?.NameAlt
                            },

                            ResearchArea = academicTitle.ResearchArea,
                            ContractDate = academicTitle.ContractDate,
                            ContractNum = academicTitle.ContractNum,
                            Email = academicTitle.Email,
                            Phone = academicTitle.Phone,
                            Fax = academicTitle.Fax,
                            AdditionalInformation = academicTitle.AdditionalInformation,
                            IsCurrent = academicTitle.IsCurrent,

                            OrganizationLotId = academicTitle.OrganizationLotId,
                            OrganizationFacultyLotId = academicTitle.OrganizationFacultyLotId
                        },
                        OrganizationBasic = new OrganizationBasic()
                        {
                            Name = academicTitle.OrganizationCommit?.Name,
                            NameAlt = academicTitle.OrganizationCommit?.NameAlt,
                        },
                        OrganizationFacultyBasic = new OrganizationBasic()
                        {
                            Name = academicTitle.OrganizationFacultyCommit?.Name,
                            NameAlt = academicTitle.OrganizationFacultyCommit?.NameAlt
                        }
                    };

                    // IsCurrent decides the bucket. With three titles of which one is current, the
                    // current list gets one entry and the occupied list gets two.
                    if (academicTitle.IsCurrent)
                    {
                        academicTitlePreviews.Add(scientistAcademicTitlePreview);
                    }
                    else
                    {
                        occupiedAcademicTitlePreviews.Add(scientistAcademicTitlePreview);
                    }
                }
            }

            // These assignments replace the empty lists that the AcademicTitlePreview constructor
            // creates.
            var academicTitlePreview = new AcademicTitlePreview()
            {
                ScientistAcademicTitlePreviews = academicTitlePreviews,
                ScientistOccupiedAcademicTitlePreviews = occupiedAcademicTitlePreviews
            };

            // Each honorable title keeps only its title, organization name and contract date;
            // nothing else from the reply is carried over.
            var scientistRndHonorableTitles = new List<ScientistHonorableTitle>();
            if (scientistRndDto.HonorableTitles.Any())
            {
                foreach (var honorableTitle in scientistRndDto.HonorableTitles)
                {
                    var scientistRndHonorableTitle = new ScientistHonorableTitle
                    {
                        HonorableTitle = honorableTitle.Title,
                        OrganizationName = honorableTitle.OrganizationName,
                        ContractDate = honorableTitle.ContractDate
                    };

                    scientistRndHonorableTitles.Add(scientistRndHonorableTitle);
                }
            }

            // Languages, the other section and the publications are handed over as the reply's own
            // objects, not copied field by field.
            var languageSkills = scientistRndDto.Languages;
            var scientistOther = scientistRndDto.ScientistOther;

            // LotId is taken from the reply, not from the commit that started the request.
            var scientistPreview = new ScientistPreview
            {
                LotId = scientistRndDto.LotId,
                ScientistBasicPreview = scientistBasicPreview,
                ScientistCorrespondence = scientistCorrespondence,
                AcademicTitlePreview = academicTitlePreview,
                ScientistAcademicRankPreviews = scientistRndAcademicRankPreviews,
                LanguageSkills = languageSkills,
                ScientistOther = scientistOther,
                Publications = scientistRndDto.Publications,
                ScientistHonorableTitles = scientistRndHonorableTitles
            };

            return scientistPreview;
        }

        /// <summary>
        /// Adds Entity Framework 6 eager-load paths to the given query and returns the extended
        /// query. A Select inside Include steps through a collection. So each language skill part
        /// loads its language and its reading, writing and speaking levels, and each publication
        /// part loads its type and language. Every path runs through a part's Entity, so those
        /// entities load as well.
        /// </summary>
        protected override IQueryable<ScientistCommit> AddAdditionalIncludes(IQueryable<ScientistCommit> query)
        {
            return query
                .Include(sc => sc.ScientistBasicPart.Entity.Gender)
                .Include(sc => sc.ScientistCorrespondencePart.Entity.Country)
                .Include(sc => sc.LanguageSkillParts.Select(p => p.Entity.Language))
                .Include(sc => sc.LanguageSkillParts.Select(p => p.Entity.Reading))
                .Include(sc => sc.LanguageSkillParts.Select(p => p.Entity.Writing))
                .Include(sc => sc.LanguageSkillParts.Select(p => p.Entity.Speaking))
                .Include(sc => sc.PublicationParts.Select(p => p.Entity.Type))
                .Include(sc => sc.PublicationParts.Select(p => p.Entity.Language))
                .Include(sc => sc.ScientistAcademicRankParts.Select(p => p.Entity.Country))
                .Include(sc => sc.ScientistAcademicRankParts.Select(p => p.Entity.AcademicRank))
                .Include(sc => sc.ScientistHonorableTitleParts.Select(p => p.Entity.HonorableTitle))
                .Include(sc => sc.ScientistAcademicTitleParts.Select(p => p.Entity.AcademicTitle))
                .Include(sc => sc.ScientistOtherPart.Entity.ScientistOtherResearchAreas.Select(ra => ra.ResearchArea));
        }

        private AcademicTitlePreview GetAcademicTitlePreview(IEnumerable<ScientistAcademicTitlePart> scientistAcademicTitleParts)
        {
            var scientistAcademicTitlePreviews = scientistAcademicTitleParts.Select(p => GetScientistAcademicTitlePreview(p.Entity)).ToList();

            var academicTitlePreview = new AcademicTitlePreview
            {
                ScientistAcademicTitlePreviews = scientistAcademicTitlePreviews.Where(p => p.ScientistAcademicTitle.IsCurrent).ToList(),
                ScientistOccupiedAcademicTitlePreviews = scientistAcademicTitlePreviews.Where(p => !p.ScientistAcademicTitle.IsCurrent).ToList()
            };

            return academicTitlePreview;
        }

        private ScientistAcademicTitlePreview GetScientistAcademicTitlePreview(ScientistAcademicTitle scientistAcademicTitle)
        {
            var scientistAcademicTitlePreview = new ScientistAcademicTitlePreview
            {
                ScientistAcademicTitle = scientistAcademicTitle
            };

            if (scientistAcademicTitle.OrganizationFacultyLotId != null)
            {
                scientistAcademicTitlePreview.ScientistAcademicTitle.OrganizationFacultyCommit = context.OrganizationCommits
                        .AsNoTracking()
                        .SingleOrDefault(oc => oc.LotId == scientistAcademicTitle.OrganizationFacultyLotId.Value &&
                                               (oc.State == OrganizationStateEnum.Approved || oc.State == OrganizationStateEnum.Active));

                var organizationFacultyCommit = context.OrganizationCommits.Include(c => c.OrganizationBasicPart.Entity)
                    .SingleOrDefault(oc => oc.LotId == scientistAcademicTitle.OrganizationFacultyLotId.Value &&
                                 (oc.State == OrganizationStateEnum.Approved || oc.State == OrganizationStateEnum.Active));

                scientistAcademicTitlePreview.OrganizationFacultyBasic = organizationFacultyCommit?.OrganizationBasicPart?.Entity;
            }

            if (scientistAcademicTitle.OrganizationLotId != null)
            {
                scientistAcademicTitlePreview.OrganizationLotId = scientistAcademicTitle.OrganizationLotId.Value;
                var organizationCommit = context.OrganizationCommits.Include(c => c.OrganizationBasicPart.Entity)
                    .SingleOrDefault(oc => oc.LotId == scientistAcademicTitle.OrganizationLotId.Value &&
                                           (oc.State == OrganizationStateEnum.Approved || oc.State == OrganizationStateEnum.Active));

                scientistAcademicTitlePreview.OrganizationBasic = organizationCommit?.OrganizationBasicPart?.Entity;
            }

            return scientistAcademicTitlePreview;
        }

        private void NullSensitiveData(ScientistBasic scientistBasic)
        {
            scientistBasic.Uic = null;
            scientistBasic.BirthDate = null;
            scientistBasic.BirthPlaceCountryId = null;
            scientistBasic.BirthPlaceCountry = null;
            scientistBasic.BirthPlaceSettlementId = null;
            scientistBasic.BirthPlaceSettlement = null;
            scientistBasic.BirthPlaceForeignSettlement = null;
            scientistBasic.BirthPlaceForeignSettlementAlt = null;
        }
    }
}
