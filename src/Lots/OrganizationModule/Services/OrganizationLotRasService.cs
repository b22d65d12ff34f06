/*
 * Copies one organization lot from the Entity Framework context into a separate PostgreSQL
 * register: one institution row plus its speciality rows. UpdateRasInstitution reads the lot's
 * single qualifying commit as an OrganizationView and checks whether PostgreSQL already holds an
 * institution with that lot id. If it does, the row is updated and each speciality is erased,
 * updated or inserted by state; if not, the row is inserted along with every non-annulled
 * speciality. Speciality writes first pass referenced nomenclature ids through the GetCreate
 * helpers, which copy a missing lookup row from the context so the id exists. Accredited dates are
 * replaced wholesale each time they are written.
 */
using LanriZa.Lots.OrganizationModule.Models.Parts;
using Autofac;
using NpgsqlTypes;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using System.Linq;
using System;
using RegiX.Client;
using System.Collections.Generic;
using System.Net.Http;
using AbInfrastructure.Register;
using Newtonsoft.Json.Serialization;
using Dapper;
using Npgsql;
using System.Data;
using SqlConnection = SqlClient.SqlConnection;
using LanriZa.OrganizationModule;
using Npgsql.Schema;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table.PivotTable;
using static OfficeOpenXml.ExcelErrorValue;
using LanriZa.Infrastructure;
using System.Data.Entity;

namespace LanriZa.Lots.OrganizationModule.Services
{
    /// <summary>
    /// Holds no fields; every call receives the EF context and opens its own PostgreSQL connection,
    /// so instances carry no state between calls.
    /// </summary>
    public class OrganizationLotRasService
    {
        /// <summary>
        /// Entry point for syncing a lot. It requires exactly one commit of the lot in the listed
        /// commit states whose basic part is Approved or Revoked. The institution insert or update
        /// is committed together with the transaction at the end.
        /// </summary>
        public void UpdateRasInstitution(int lotId, RisDbContext context)
        {
            using (var egConnection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                using (IDbConnection postgreConnection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
                {
                    // The connection must be open before BeginTransaction can be called on it.
                    postgreConnection.Open();
                    // Disposing this transaction without reaching Commit rolls back the
                    // institution write, so an exception anywhere below undoes it.
                    using (var transaction = postgreConnection.BeginTransaction())
                    {
                        // The projection is translated to SQL and run in the main database. Single
                        // throws when no commit matches the state filters or when several do, so a
                        // lot with two qualifying commits stops the sync here.
                        var organizationView = context.Set<OrganizationCommit>().Where(s => s.LotId == lotId &&
                        (s.State == CommitState.ActualWithModification || s.State == CommitState.Actual || s.State == CommitState.Erased || s.State == CommitState.Active)
                        && (s.OrganizationBasicPart.State == PartState.Approved || s.OrganizationBasicPart.State == PartState.Revoked))
                           .Select(s => new OrganizationView
                           {
                               LotId = s.Lot.Id,
                               CommitId = s.Id,
                               ParentLotId = s.OrganizationBasicPart.Entity.OrganizationLotId,
                               LotNumber = s.Lot.Number,
                               Uic = s.OrganizationBasicPart.Entity.Uic,
                               OrganizationName = s.OrganizationBasicPart.Entity.Name,
                               OrganizationNameAlt = s.OrganizationBasicPart.Entity.NameAlt,
                               IsActive = s.OrganizationBasicPart.Entity.IsActive,
                               State = (int)s.State,
                               OrganizationTypeName = s.OrganizationBasicPart.Entity.OrganizationType.Name,
                               OrganizationTypeId = s.OrganizationBasicPart.Entity.OrganizationType.Id,
                               IsRas = s.OrganizationBasicPart.Entity.IsRas,
                               SettlementId = s.OrganizationCorrespondencePart.Entity.SettlementId,
                               MunicipalityId = s.OrganizationCorrespondencePart.Entity.MunicipalityId,
                               DistrictId = s.OrganizationCorrespondencePart.Entity.DistrictId,
                               OwnershipTypeName = s.OrganizationFinancingInformationPart.Entity.OwnershipType.Name
                           })
                           .Single();

                        // Turns the projected parent lot id into an int? so Dapper binds either
                        // NULL or a plain integer for parentid.
                        var parentLotId = organizationView.ParentLotId == null ? (int?)null : (int)organizationView.ParentLotId;

                        // Same conversion for the organization type id that is written to the
                        // institutiontype column.
                        var organizationTypeId = organizationView.OrganizationTypeId == null ? (int?)null : (int)organizationView.OrganizationTypeId;
                        // A null result means PostgreSQL has no institution with this lot id yet,
                        // which selects the insert branch below.
                        var rasOrganization = GetRasInstitutionByLotId(lotId, postgreConnection, transaction);

                        // Loaded once and used by both branches; each item's Id is the speciality
                        // part's initial part id, which stays stable across commits.
                        var specialities = GetRndSpecialities(organizationView.CommitId, lotId, context);

                        // Existing institution: overwrite every synced column and reconcile
                        // specialities one by one.
                        if (rasOrganization != null)
                        {
                            var sqlQuery = @"update institution
												set name = @name,
													namealt = @namealt,
													uic = @uic,
													institutiontype = @institutiontype, 
													parentid = @parentid, 
													isactive = @isactive, 
													version = @version, 
													institutiontypename = @institutiontypename,
													lotnumber = @lotnumber,
													state = @state,
													isonlyras = @isonlyras,
													settlementid = @settlementid,
													districtid = @districtid,
													municipalityid = @municipalityid,
													ownershiptypename = @ownershiptypename
												where id = @id;";
                            // The institution's primary key is the lot id. UIC is trimmed before
                            // it is stored, version is reset to 0, and the commit state is written
                            // unchanged as an integer.
                            postgreConnection.Execute(sqlQuery, new
                            {
                                @uic = organizationView.Uic?.Trim(),
                                @name = organizationView.OrganizationName,
                                @namealt = organizationView.OrganizationNameAlt,
                                @institutiontype = organizationTypeId,
                                @parentid = parentLotId,
                                @isactive = organizationView.IsActive,
                                @version = 0,
                                @institutiontypename = organizationView?.OrganizationTypeName,
                                @lotnumber = organizationView.LotNumber,
                                @state = organizationView.State,
                                @isonlyras = organizationView.IsRas,
                                @id = organizationView.LotId,
                                @settlementid = organizationView.SettlementId,
                                @districtid = organizationView.DistrictId,
                                @municipalityid = organizationView.MunicipalityId,
                                @ownershiptypename = organizationView.OwnershipTypeName
                            }, transaction);

                            // Used only to test whether the speciality already exists in
                            // PostgreSQL, which decides between update and insert.
                            var selectSpecSqlQuery = "select * from speciality where id = @id";
                            foreach (var speciality in specialities)
                            {
                                // QuerySingleOrDefault returns null when no row has this id. The
                                // lookup runs without the institution transaction.
                                var postgreSpeciality = postgreConnection.QuerySingleOrDefault<SpecialityView>(selectSpecSqlQuery, new
                                {
                                    id = speciality.Id
                                });

                                // Annulled is checked first, so an annulled speciality is deleted
                                // whether or not it exists; deleting an absent id affects no rows.
                                if (speciality.State == PartState.Annulled)
                                {
                                    EraseSpeciality(speciality.Id, postgreConnection);
                                }
                                else if (postgreSpeciality != null)
                                {
                                    // The update is followed by a full replacement of the
                                    // speciality's accredited dates, so dates removed in the
                                    // context disappear here too.
                                    UpdateSpeciality(speciality, postgreConnection, context);
                                    InsertSpecialityAccreditedDates(speciality.Id, speciality.SpecialityAccreditedDates, postgreConnection);
                                }
                                else
                                {
                                    // Speciality not present yet: insert it under its initial part
                                    // id, then write its dates.
                                    InsertSpeciality(speciality, postgreConnection, context);
                                    InsertSpecialityAccreditedDates(speciality.Id, speciality.SpecialityAccreditedDates, postgreConnection);
                                }
                            }
                        }
                        else
                        {
                            // New institution: the row takes the lot id as its id, like the update
                            // branch keys on it.
                            var createQuery = @"INSERT INTO Institution(id, uic, name, namealt,institutiontype, parentid, isactive, version, institutiontypename, lotnumber, state, isonlyras, settlementid, districtid, municipalityid, ownershiptypename) values 
													(@id, @uic, @name, @namealt, @institutiontype, @parentid, @isactive, @version, @institutiontypename,@lotnumber,@state,@isonlyras, @settlementid, @districtid, @municipalityid, @ownershiptypename);";

                            // Unlike the update, the state parameter is remapped: a state equal to
                            // the integer value of PartState.Active is stored as
                            // PartState.Approved's value, and any other state is passed through.
                            postgreConnection.Execute(createQuery, new
                            {
                                @id = organizationView.LotId,
                                @uic = organizationView.Uic?.Trim(),
                                @name = organizationView.OrganizationName,
                                @namealt = organizationView.OrganizationNameAlt,
                                @institutiontype = organizationTypeId,
                                @parentid = parentLotId,
                                @isactive = organizationView.IsActive,
                                @version = 0,
                                @institutiontypename = organizationView?.OrganizationTypeName,
                                @lotnumber = organizationView.LotNumber,
                                @state = organizationView.State == (int)PartState.Active ? (int)PartState.Approved : organizationView.State,
                                @isonlyras = organizationView.IsRas,
                                @settlementid = organizationView.SettlementId,
                                @districtid = organizationView.DistrictId,
                                @municipalityid = organizationView.MunicipalityId,
                                @ownershiptypename = organizationView.OwnershipTypeName
                            }, transaction);

                            // A new institution has no speciality rows to erase, so annulled
                            // specialities are skipped rather than deleted.
                            var specialitiesForPostrgres = specialities.Where(e => e.State != PartState.Annulled);

                            foreach (var speciality in specialitiesForPostrgres)
                            {
                                InsertSpeciality(speciality, postgreConnection, context);
                                InsertSpecialityAccreditedDates(speciality.Id, speciality.SpecialityAccreditedDates, postgreConnection);
                            }
                        }

                        // Committing makes the institution insert or update permanent; nothing
                        // before this point is persisted in that transaction.
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the existing institution row, aliasing columns to OrganizationView property names
        /// so Dapper maps them. Only the aliased columns are filled and the rest of the view stays
        /// at defaults.
        /// </summary>
        private OrganizationView GetRasInstitutionByLotId(int lotId, IDbConnection postgreConnection, IDbTransaction transaction)
        {
            var sqlQuery = @"select i.Id as LotId,
										    i.parentId as ParentLotId,
										    i.LotNumber as LotNumber,
										    i.Name as OrganizationName,
										    i.NameAlt as OrganizationNameAlt, 
										    i.State as State,
										    i.InstitutionTypeName as OrganizationTypeName,
										    i.InstitutionType as OrganizationTypeId
										 from institution i
										 where i.Id = @lotId";

            // Returns null when no institution has this id, and throws if more than one does.
            return postgreConnection.QuerySingleOrDefault<OrganizationView>(sqlQuery, new
            {
                @lotId = lotId
            }, transaction);
        }

        /// <summary>
        /// Projects the speciality parts of the given commit together with their accredited dates.
        /// The cast of InitialPartId throws if a part has none. InstitutionId is set to the lot id,
        /// matching the institution's key.
        /// </summary>
        private List<SpecialityView> GetRndSpecialities(int commitId, int lotId, RisDbContext context)
            => context.Set<OrganizationSpecialityPart>().Include(s => s.Entity.OrganizationSpecialityAccreditedDates).Where(t => t.CommitId == commitId).Select(osp => new SpecialityView
            {
                Id = (int)osp.InitialPartId,
                EntityId = osp.Entity.Id,
                Name = osp.Entity.Name,
                CreateDate = osp.Entity.CreateDate,
                IsActive = osp.Entity.IsActive,
                InstitutionId = lotId,
                NationalStatisticalInstituteId = osp.Entity.NationalStatisticalInstituteId,
                NsiRegionId = osp.Entity.NsiRegionId,
                ResearchAreaId = osp.Entity.ResearchAreaId,
                ResearchAreaCode = osp.Entity.ResearchArea.Code,
                EducationalQualificationId = osp.Entity.EducationalQualificationId,
                EducationalFormId = osp.Entity.EducationalFormId,
                Duration = osp.Entity.Duration,
                IsAccredited = osp.Entity.IsAccredited,
                IsRegulated = osp.Entity.IsRegulated,
                IsForCadets = osp.Entity.IsForCadets,
                CodeMON = osp.Entity.CodeMON,
                State = osp.State,
                SpecialityAccreditedDates = osp.Entity.OrganizationSpecialityAccreditedDates.ToList()
            }).ToList();

        /// <summary>
        /// Writes a new speciality row. Each foreign-key-like id is resolved through a GetCreate
        /// helper first, so the lookup row is copied into PostgreSQL before the speciality refers
        /// to it.
        /// </summary>
        private void InsertSpeciality(SpecialityView speciality, IDbConnection postgreConnection, RisDbContext context)
        {
            var createQuery = @"INSERT INTO Speciality(id, name, isactive, createdate, institutionid, duration, educationalformid, educationalqualificationid, isaccredited, isforcadets, _acadspecialityid, isregulated, nationalstatisticalinstituteid, nsiregionid, researchareaid, version) values 
													(@id, @name, @isactive, @createdate, @institutionid, @duration, @educationalformid, @educationalqualificationid, @isaccredited, @isforcadets, @_acadspecialityid, @isregulated, @nationalstatisticalinstituteid, @nsiregionid, @researchareaid, @version);";

            // CodeMON is stored as a number in _acadspecialityid: "12345" becomes 12345L, null or
            // empty becomes NULL, and non-numeric text makes Convert.ToInt64 throw. The NSI id and
            // the NSI region id are both resolved against the nationalstatisticalinstitute table.
            postgreConnection.Execute(createQuery, new
            {
                @id = speciality.Id,
                @name = speciality.Name,
                @createdate = speciality.CreateDate,
                @isactive = speciality.IsActive,
                @institutionid = speciality.InstitutionId,
                @duration = speciality.Duration,
                @educationalformid = GetCreateEducationalFormId(speciality.EducationalFormId, postgreConnection, context),
                @educationalqualificationid = GetCreateEducationalQualificationId(speciality.EducationalQualificationId, postgreConnection, context),
                @isaccredited = speciality.IsAccredited,
                @isforcadets = speciality.IsForCadets,
                @_acadspecialityid = string.IsNullOrEmpty(speciality.CodeMON) ? (long?)null : Convert.ToInt64(speciality.CodeMON),
                @isregulated = speciality.IsRegulated,
                @nationalstatisticalinstituteid = GetCreateNSIId(speciality.NationalStatisticalInstituteId, postgreConnection, context),
                @nsiregionid = GetCreateNSIId(speciality.NsiRegionId, postgreConnection, context),
                @researchareaid = GetCreateResearchAreaByCode(speciality.ResearchAreaCode, postgreConnection, context),
                @version = 0
            });
        }

        /// <summary>
        /// Overwrites the synced columns of an existing speciality. Version is not touched here,
        /// unlike the insert, which sets it to 0.
        /// </summary>
        private void UpdateSpeciality(SpecialityView speciality, IDbConnection postgreConnection, RisDbContext context)
        {
            var sqlQuery = @"update speciality
												set name = @name,
													isactive = @isactive,
													createdate = @createdate,
													institutionid = @institutionid, 
													duration = @duration, 
													educationalformid = @educationalformid, 
													educationalqualificationid = @educationalqualificationid, 
													isaccredited = @isaccredited,
													isforcadets = @isforcadets,
													isregulated = @isregulated,
													nationalstatisticalinstituteid = @nationalstatisticalinstituteid,
													nsiregionid = @nsiregionid,
													_acadspecialityid = @_acadspecialityid,
													researchareaid = @researchareaid
												where id = @id;";

            // Nomenclature ids are resolved the same way as on insert, so a lookup value added
            // since the last sync is copied in before the update references it.
            postgreConnection.Execute(sqlQuery, new
            {
                @name = speciality.Name,
                @isactive = speciality.IsActive,
                @createdate = speciality.CreateDate,
                @institutionid = speciality.InstitutionId,
                @duration = speciality.Duration,
                @educationalformid = GetCreateEducationalFormId(speciality.EducationalFormId, postgreConnection, context),
                @educationalqualificationid = GetCreateEducationalQualificationId(speciality.EducationalQualificationId, postgreConnection, context),
                @isaccredited = speciality.IsAccredited,
                @isforcadets = speciality.IsForCadets,
                @_acadspecialityid = string.IsNullOrEmpty(speciality.CodeMON) ? (long?)null : Convert.ToInt64(speciality.CodeMON),
                @isregulated = speciality.IsRegulated,
                @nationalstatisticalinstituteid = GetCreateNSIId(speciality.NationalStatisticalInstituteId, postgreConnection, context),
                @nsiregionid = GetCreateNSIId(speciality.NsiRegionId, postgreConnection, context),
                @researchareaid = GetCreateResearchAreaByCode(speciality.ResearchAreaCode, postgreConnection, context),
                @id = speciality.Id
            });
        }

        /// <summary>
        /// Removes a speciality and its accredited dates from PostgreSQL.
        /// </summary>
        private void EraseSpeciality(int specialityId, IDbConnection postgreConnection)
        {
            var eraseAccreditationsQuery = "delete from specialityaccrediteddate where specialityid = @specialityid";
            var eraseSpecialityQuery = "delete from speciality where id = @specialityid";

            // Date rows are deleted before the speciality row so no date remains pointing at a
            // removed speciality.
            postgreConnection.Execute(eraseAccreditationsQuery, new
            {
                @specialityid = specialityId
            });

            postgreConnection.Execute(eraseSpecialityQuery, new
            {
                @specialityid = specialityId
            });
        }

        /// <summary>
        /// Replaces rather than appends: all existing dates for the speciality are deleted, then
        /// the given list is inserted. An empty list leaves the speciality with no dates.
        /// </summary>
        private void InsertSpecialityAccreditedDates(int specialityId, List<OrganizationSpecialityAccreditedDate> accreditedDates, IDbConnection postgreConnection)
        {
            var deleteAccreditationsQuery = "delete from specialityaccrediteddate where specialityid = @specialityid";
            postgreConnection.Execute(deleteAccreditationsQuery, new
            {
                @specialityid = specialityId
            });

            var createQuery = @"INSERT INTO SpecialityAccreditedDate(version, specialityid, fromdate, todate) values 
													(@version, @specialityid, @fromdate, @todate);";

            // Each date keeps its own Version value from the context and gets a row id assigned by
            // PostgreSQL.
            foreach (var accreditedDate in accreditedDates)
            {
                postgreConnection.Execute(createQuery, new
                {
                    @version = accreditedDate.Version,
                    @specialityid = specialityId,
                    @fromdate = accreditedDate.FromDate,
                    @todate = accreditedDate.ToDate
                });
            }
        }

        /// <summary>
        /// Returns the id unchanged and makes sure the educational form exists in PostgreSQL. A
        /// null id returns null without any query.
        /// </summary>
        private int? GetCreateEducationalFormId(int? educationalFormId, IDbConnection postgreConnection, RisDbContext context)
        {
            if (educationalFormId != null)
            {
                var selectQuery = "select * from educationalform where id = @id";

                var educationalForm = postgreConnection.QuerySingleOrDefault<LanriZa.Nomenclatures.EducationalForm>(selectQuery, new
                {
                    id = educationalFormId
                });

                // Already present: nothing to copy.
                if (educationalForm != null)
                {
                    return educationalFormId;
                }

                // Single throws when the context has no educational form with this id, which
                // aborts the speciality write.
                var ddsEducationalForm = context.Set<LanriZa.Nomenclatures.EducationalForm>().Single(t => t.Id == educationalFormId);

                // The copied row keeps the context's id, so the returned id matches the new row.
                var createQuery = @"INSERT INTO EducationalForm(id, name, isactive, version, vieworder) values 
													(@id, @name, @isactive, @version, @vieworder);";

                postgreConnection.Execute(createQuery, new
                {
                    @id = ddsEducationalForm.Id,
                    @name = ddsEducationalForm.Name,
                    @isactive = ddsEducationalForm.IsActive,
                    @version = ddsEducationalForm.Version,
                    @vieworder = ddsEducationalForm.ViewOrder
                });

                return educationalFormId;
            }

            return null;
        }

        /// <summary>
        /// Same check-then-copy pattern as GetCreateEducationalFormId, applied to educational
        /// qualifications, and it also keeps the source id.
        /// </summary>
        private int? GetCreateEducationalQualificationId(int? educationalQualificationId, IDbConnection postgreConnection, RisDbContext context)
        {
            if (educationalQualificationId != null)
            {
                var selectQuery = "select * from educationalqualification where id = @id";

                var educationalQualification = postgreConnection.QuerySingleOrDefault<LanriZa.Nomenclatures.EducationalQualification>(selectQuery, new
                {
                    id = educationalQualificationId
                });

                if (educationalQualification != null)
                {
                    return educationalQualificationId;
                }

                var ddsEducationalQualification = context.Set<LanriZa.Nomenclatures.EducationalQualification>().Single(s => s.Id == educationalQualificationId);

                var createQuery = @"INSERT INTO EducationalQualification(id, name, isactive, version, vieworder) values 
													(@id, @name, @isactive, @version, @vieworder);";

                postgreConnection.Execute(createQuery, new
                {
                    @id = ddsEducationalQualification.Id,
                    @name = ddsEducationalQualification.Name,
                    @isactive = ddsEducationalQualification.IsActive,
                    @version = ddsEducationalQualification.Version,
                    @vieworder = ddsEducationalQualification.ViewOrder
                });

                return educationalQualificationId;
            }
            return null;
        }

        /// <summary>
        /// Check-then-copy for statistical institute codes, keeping the source id. It copies the
        /// hierarchy fields parentid and rootid as stored values only; parent rows are not copied
        /// by this method.
        /// </summary>
        private int? GetCreateNSIId(int? nationalStatisticalInstituteId, IDbConnection postgreConnection, RisDbContext context)
        {
            if (nationalStatisticalInstituteId != null)
            {
                var selectQuery = "select * from nationalstatisticalinstitute where id = @id";

                var nsi = postgreConnection.QuerySingleOrDefault<LanriZa.Nomenclatures.NationalStatisticalInstitute>(selectQuery, new
                {
                    id = nationalStatisticalInstituteId
                });

                if (nsi != null)
                {
                    return nationalStatisticalInstituteId;
                }

                var ddsNationalStatisticalInstitute = context.Set<LanriZa.Nomenclatures.NationalStatisticalInstitute>().Single(t => t.Id == nationalStatisticalInstituteId);

                var createQuery = @"INSERT INTO nationalstatisticalinstitute(id, name, isactive, version, vieworder, code, namealt, oldcode, parentid, rootid, level, fordoctors) values 
													(@id, @name, @isactive, @version, @vieworder, @code, @namealt, @oldcode, @parentid, @rootid, @level, @fordoctors);";

                postgreConnection.Execute(createQuery, new
                {
                    @id = ddsNationalStatisticalInstitute.Id,
                    @name = ddsNationalStatisticalInstitute.Name,
                    @isactive = ddsNationalStatisticalInstitute.IsActive,
                    @version = ddsNationalStatisticalInstitute.Version,
                    @vieworder = ddsNationalStatisticalInstitute.ViewOrder,
                    @code = ddsNationalStatisticalInstitute.Code,
                    @namealt = ddsNationalStatisticalInstitute.NameAlt,
                    @oldcode = ddsNationalStatisticalInstitute.OldCode,
                    @parentid = ddsNationalStatisticalInstitute.ParentId,
                    @rootid = ddsNationalStatisticalInstitute.RootId,
                    @level = ddsNationalStatisticalInstitute.Level,
                    @fordoctors = ddsNationalStatisticalInstitute.ForDoctors
                });

                return nationalStatisticalInstituteId;
            }
            return null;
        }

        /// <summary>
        /// Unlike the id-based helpers, this one matches research areas by trimmed code and returns
        /// PostgreSQL's own id, which can differ from the context's id. Null, empty or whitespace
        /// codes return null.
        /// </summary>
        private int? GetCreateResearchAreaByCode(string researchAreaCode, IDbConnection postgreConnection, RisDbContext context)
        {
            if (!string.IsNullOrWhiteSpace(researchAreaCode))
            {
                var selectQuery = "select * from researcharea where code = @code";

                var researchArea = postgreConnection.QuerySingleOrDefault<LanriZa.Nomenclatures.Models.ResearchArea>(selectQuery, new
                {
                    code = researchAreaCode.Trim()
                });

                // A row found by code with an id is returned at once. QuerySingleOrDefault throws
                // if the code matches more than one row.
                if (researchArea?.Id != null)
                {
                    return researchArea.Id;
                }

                // The context lookup uses the trimmed code too; Single throws if no research area
                // or several have that code.
                var ddsResearchArea = context.Set<LanriZa.Nomenclatures.Models.ResearchArea>().Single(t => t.Code == researchAreaCode.Trim());

                // No id column is inserted, so PostgreSQL assigns the key, and the code is read
                // back below to learn it.
                var createQuery = @"INSERT INTO ResearchArea(name, isactive, version, vieworder, code, namealt, parentid) values 
													(@name, @isactive, @version, @vieworder, @code, @namealt, @parentid);";

                postgreConnection.Execute(createQuery, new
                {
                    @name = ddsResearchArea.Name,
                    @isactive = ddsResearchArea.IsActive,
                    @version = ddsResearchArea.Version,
                    @vieworder = ddsResearchArea.ViewOrder,
                    @code = ddsResearchArea.Code,
                    @namealt = ddsResearchArea.NameAlt,
                    @parentid = ddsResearchArea.ParentId
                });

                // Re-reads by the same code to get the generated id. QuerySingle throws unless
                // exactly one row matches.
                var researchAreaId = postgreConnection.QuerySingle<LanriZa.Nomenclatures.Models.ResearchArea>(selectQuery, new
                {
                    code = researchAreaCode.Trim()
                });
                return researchAreaId.Id;
            }
            return null;
        }
    }
}
