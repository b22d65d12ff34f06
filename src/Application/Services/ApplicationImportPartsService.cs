/*
 * Imports DTO changes into draft commit parts, using Entity Framework and reflection.
 * ImportSingleParts and ImportMultiParts decide for each DTO whether to insert a part, re-edit it
 * or mark it for deletion. Both send the DTO's values through CopyDtoPropertiesToDomainModel,
 * which matches DTO and entity properties by name and rebuilds child collections. It hands every
 * other property to AttributeCases, which turns nomenclature and commit references into
 * foreign-key ids. Failed lookups don't stop the import; each one appends an
 * OrganizationImportErrorDto to the caller's list, which is passed through every call.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Application.Models;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.NomenclatureCode;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;

namespace LanriZa.Application.Services
{
    /// <summary>
    /// Stateless apart from the validator, so one instance can serve several imports as long as
    /// each call gets its own context and error list.
    /// </summary>
    public class ApplicationImportPartsService
    {
        /// <summary>
        /// Used only to report a scientist Uic that already belongs to another live commit.
        /// </summary>
        private readonly DomainValidator validator;

        public ApplicationImportPartsService(DomainValidator validator)
        {
            this.validator = validator;
        }

        /// <summary>
        /// Handles a part that a commit holds at most once. Any DTO state other than Insert is
        /// treated as removal. With Insert, a non-null part means the existing row is re-edited and
        /// a null part means a new row is created.
        /// </summary>
        public TSinglePart ImportSingleParts<TDto, TSinglePart, TEntity>(TDto dto, TSinglePart part, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
            where TDto : IApplicationState
            where TSinglePart : SinglePart<TEntity>, IEntityIncludes<TSinglePart>, new()
            where TEntity : Entity
        {
            /********************
            *****ADD IN DRAFT*****
            ********************/
            if (dto.State == PartState.Insert)//ADD case
            {
                /***************************
                **EDIT (IN DRAFT) IN PLACE**
                ***************************/
                if (part != null)//EDIT case
                {
                    // Reloads the part with its aggregate includes instead of trusting the passed
                    // instance. Single throws unless exactly one row has this Id and is still
                    // Unchanged.
                    var singlePart = new TSinglePart()
                        .GetAggregateRootIncludes(context)
                        .Single(e => e.Id == part.Id && e.State == PartState.Unchanged);

                    singlePart.State = PartState.Insert;
                    // The part's entity is swapped for the result of EntityService.Clone, and that
                    // change is saved before the DTO values are written onto it. The values copied
                    // afterwards are only tracked by the context; this method returns without
                    // saving them, so a later SaveChanges must persist them.
                    singlePart.Entity = (TEntity)EntityService.Clone(singlePart.Entity);
                    context.SaveChanges();

                    CopyDtoPropertiesToDomainModel(dto, singlePart.Entity, context, singlePart?.Id, singlePart?.Entity?.Id, orgImportErrors);

                    return singlePart;
                }
                /*********************
                **EDIT (IN DRAFT) NEW**
                *********************/
                else//ADD case
                {
                    var entity = new TSinglePart();

                    entity.State = PartState.Insert;
                    entity.Entity = Activator.CreateInstance<TEntity>();

                    // commitId is passed as the partId because the new part takes the commit's id
                    // as its own key, set just below. For a brand-new part, the Uic check in
                    // AttributeCases finds no existing Insert-state draft under that id.
                    CopyDtoPropertiesToDomainModel(dto, entity.Entity, context, commitId, entity?.Entity?.Id, orgImportErrors);

                    // A single part shares its key with its commit. Example: commit 42 gets a part
                    // with Id 42, so the edit branch can later find it by the same number.
                    entity.Id = commitId;
                    entity.EntityId = entity.Entity.Id;

                    context.Set<TSinglePart>().Add(entity);
                    context.SaveChanges();

                    return entity;
                }
            }
            /********************
            ****REMOVE IN DRAFT***
            ********************/
            else//REMOVE case
            {
                // The passed part must be non-null here. Deletion only changes the state and
                // saves; the row and its entity stay in the database.
                part.State = PartState.Delete;
                context.SaveChanges();

                return part;
            }
        }

        /// <summary>
        /// Handles parts that a commit may hold many of, each identified across versions by
        /// InitialPartId. The parts collection is only checked for being empty. When empty, every
        /// Insert DTO is created fresh; otherwise each DTO is matched against the commit's rows in
        /// the database.
        /// </summary>
        public ICollection<TMultiPart> ImportMultiParts<TDto, TMultiPart, TEntity>(ICollection<TDto> dtos, ICollection<TMultiPart> parts, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
            where TDto : IApplicationInitialPartId
            where TMultiPart : Part<TEntity>, IEntityIncludes<TMultiPart>, new()
            where TEntity : Entity
        {
            if (parts.Count > 0)
            {
                // DTOs whose state is neither Insert nor Delete fall through both branches and are
                // ignored.
                foreach (var dto in dtos)
                {
                    /********************
                    *****ADD IN DRAFT*****
                    ********************/
                    if (dto.State == PartState.Insert)//ADD case
                    {
                        /***************************
                        **EDIT (IN DRAFT) IN PLACE**
                        ***************************/
                        if (dto.InitialPartId != null)//EDIT case
                        {
                            // Finds the unchanged version of this logical part in the current
                            // commit. SingleOrDefault throws if two Unchanged rows share an
                            // InitialPartId in one commit.
                            var part = context.Set<TMultiPart>()
                                .SingleOrDefault(e => e.InitialPartId == dto.InitialPartId && e.State == PartState.Unchanged && e.CommitId == commitId);

                            if (part == null)//entity for modify or remove was not found
                            {
                                OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.PartNotFound };
                                error.CreateTextForPartNotFound(typeof(TMultiPart).Name, dto.InitialPartId);
                                orgImportErrors.Add(error);
                            }
                            else
                            {
                                // The timestamp is set on the DTO before copying, so it reaches
                                // the entity through the name-based copy, provided the entity has
                                // a writable property with the same name. The type check compares
                                // names only, not full types.
                                if (dto.GetType().Name == typeof(OrganizationAccreditedResearchAreaDto).Name || dto.GetType().Name == typeof(OrganizationSpecialityDto).Name)
                                    dto.GetType().GetProperty("ModifyDate").SetValue(dto, DateTime.Now, null);

                                part.State = PartState.Insert;
                                // An edited multi-part gets a fresh, empty entity rather than a
                                // clone, so only values present on the DTO end up on it.
                                part.Entity = (TEntity)Activator.CreateInstance(typeof(TEntity));

                                // This branch saves nothing itself. The changes stay tracked until
                                // a later SaveChanges, for example one made while processing a
                                // following DTO, or by the caller.
                                CopyDtoPropertiesToDomainModel(dto, part.Entity, context, part?.Id, part?.Entity?.Id, orgImportErrors);

                                part.CommitId = commitId;
                                part.EntityId = part.Entity.Id;
                            }
                        }
                        /*********************
                        **EDIT (IN DRAFT) NEW**
                        *********************/
                        else//ADD case
                        {
                            if (dto.GetType().Name == typeof(OrganizationAccreditedResearchAreaDto).Name || dto.GetType().Name == typeof(OrganizationSpecialityDto).Name)
                                dto.GetType().GetProperty("CreateDate").SetValue(dto, DateTime.Now, null);

                            // A new logical part. Its InitialPartId can only be known after the
                            // first save generates its Id.
                            var part = Activator.CreateInstance<TMultiPart>();

                            part.State = PartState.Insert;
                            part.Entity = (TEntity)Activator.CreateInstance(typeof(TEntity));

                            CopyDtoPropertiesToDomainModel(dto, part.Entity, context, part?.Id, part?.Entity?.Id, orgImportErrors);

                            part.CommitId = commitId;

                            // Two saves are needed: the first generates Id and the entity key, and
                            // the second stores InitialPartId = Id (the first version points to
                            // itself) and EntityId. The transaction commits both together. Later
                            // edits find this part by that InitialPartId.
                            using (var contextTransaction = context.BeginTransaction())
                            {
                                context.Set<TMultiPart>().Add(part);
                                context.SaveChanges();

                                part.InitialPartId = part.Id;
                                part.EntityId = part.Entity.Id;
                                context.SaveChanges();

                                contextTransaction.Commit();
                            }
                        }
                    }
                    /********************
                    ****REMOVE IN DRAFT***
                    ********************/
                    else if (dto.State == PartState.Delete)//REMOVE case
                    {
                        // Removal also requires the Unchanged row of this commit. A DTO whose
                        // InitialPartId is null matches only rows whose InitialPartId is null.
                        var removePart = context.Set<TMultiPart>()
                            .SingleOrDefault(e => e.InitialPartId == dto.InitialPartId && e.State == PartState.Unchanged && e.CommitId == commitId);

                        if (removePart == null)//entity for modify or remove was not found
                        {
                            OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.PartNotFound };
                            error.CreateTextForPartNotFound(typeof(TMultiPart).Name, dto.InitialPartId);
                            orgImportErrors.Add(error);
                        }
                        else
                        {
                            removePart.State = PartState.Delete;
                            context.SaveChanges();
                        }
                    }
                }

                // Returns every row of the commit whatever its state, so Insert, Delete and
                // untouched Unchanged rows all appear.
                return context.Set<TMultiPart>().Where(e => e.CommitId == commitId).ToList();
            }
            else
            {
                return CreateMultiPartsFromDtos<TDto, TMultiPart, TEntity>(dtos, commitId, context, orgImportErrors);
            }
        }

        /// <summary>
        /// Copies DTO values onto the entity by property name. The runtime DTO type is reflected,
        /// so properties of derived DTOs are included too. A DTO property with no public instance
        /// counterpart on the entity ends up in AttributeCases, which ignores it because prop is
        /// null.
        /// </summary>
        public void CopyDtoPropertiesToDomainModel<TDto, TEntity>(TDto dto, TEntity entity, RisDbContext context, int? partId, int? entityId, List<OrganizationImportErrorDto> orgImportErrors)
            where TDto : IApplicationState
            where TEntity : Entity
        {
            var dtoProperties = dto.GetType().GetProperties();

            foreach (var prop in dtoProperties)
            {
                var item = prop;
                var entityProperty = entity.GetType().GetProperty(item.Name, BindingFlags.Public | BindingFlags.Instance);

                //PartEntityCollection
                if (null != entityProperty && entityProperty.CanWrite &&
                    item.PropertyType.IsGenericType &&
                    item.GetValue(dto, null) is IList)
                {
                    //Remove the old collection of entities
                    var collectionOfEntities = ((IList)entityProperty.GetValue(entity, null)).Cast<Entity>().ToList();
                    // The old children are removed from the set named by the first child's runtime
                    // type. An empty collection skips the removal. The entity's current collection
                    // must be non-null for the cast above.
                    if (collectionOfEntities.Count > 0)
                        context.Set(collectionOfEntities.First().GetType()).RemoveRange(collectionOfEntities);

                    //Create a generic class for the new list of entities
                    IList entityCollection = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entityProperty.PropertyType.GetGenericArguments()));

                    // Each non-null DTO item becomes a new entity of the collection's element
                    // type; null items are skipped. Children are always rebuilt, never matched to
                    // existing ones.
                    foreach (var dtoItem in ((IEnumerable)item.GetValue(dto, null)))
                    {
                        if (dtoItem != null)
                        {
                            var newEntity = (Entity)Activator.CreateInstance(entityProperty.PropertyType.GetGenericArguments()[0]);
                            entityCollection.Add(newEntity);

                            var newEntityProperties = dtoItem.GetType().GetProperties();

                            foreach (var newEntityProp in newEntityProperties)
                            {
                                var entityMethod = newEntity.GetType().GetProperty(newEntityProp.Name, BindingFlags.Public | BindingFlags.Instance);

                                // Plain values are copied directly, while properties marked as
                                // nomenclature code, nomenclature id or commit references are
                                // resolved to foreign keys instead.
                                if (null != entityMethod && entityMethod.CanWrite && !NomenclatureCodeAttribute.IsDeclared(newEntityProp) && !NomenclatureIdAttribute.IsDeclared(newEntityProp) && !IsCommitAttribute.IsDeclared(newEntityProp))
                                {
                                    entityMethod.SetValue(newEntity, newEntityProp.GetGetMethod().Invoke(dtoItem, null), null);
                                }
                                else if (null != entityMethod && entityMethod.CanWrite)
                                {
                                    if (NomenclatureCodeAttribute.IsDeclared(newEntityProp) || NomenclatureIdAttribute.IsDeclared(newEntityProp) || IsCommitAttribute.IsDeclared(newEntityProp))
                                        PopulateCollectionProperties(entityMethod, newEntityProp, dtoItem, newEntity, context, orgImportErrors);
                                }
                            }
                        }
                    }

                    //Set the populated property
                    entityProperty.SetValue(entity, entityCollection, null);
                }
                //Non PartEntityCollection properties
                else
                {
                    AttributeCases(entityProperty, item, dto, entity, context, partId, entityId, orgImportErrors);
                }
            }
        }

        /// <summary>
        /// Used when the commit has no parts yet. Only Insert DTOs are acted on, since there is
        /// nothing to edit or delete. Each new part follows the same two-save sequence as the
        /// new-part branch of ImportMultiParts.
        /// </summary>
        private ICollection<TMultiPart> CreateMultiPartsFromDtos<TDto, TMultiPart, TEntity>(ICollection<TDto> dtos, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
            where TDto : IApplicationInitialPartId
            where TMultiPart : Part<TEntity>, IEntityIncludes<TMultiPart>, new()
            where TEntity : Entity
        {
            foreach (var dto in dtos)
            {
                if (dto.State == PartState.Insert)//ADD case
                {
                    var part = Activator.CreateInstance<TMultiPart>();

                    part.State = PartState.Insert;
                    part.Entity = (TEntity)Activator.CreateInstance(typeof(TEntity));

                    CopyDtoPropertiesToDomainModel(dto, part.Entity, context, part?.Id, part?.Entity?.Id, orgImportErrors);

                    part.CommitId = commitId;

                    // The first save generates Id and the entity key, which the second save stores
                    // as InitialPartId and EntityId. Both are committed as one transaction.
                    using (var contextTransaction = context.BeginTransaction())
                    {
                        context.Set<TMultiPart>().Add(part);
                        context.SaveChanges();

                        part.InitialPartId = part.Id;
                        part.EntityId = part.Entity.Id;
                        context.SaveChanges();

                        contextTransaction.Commit();
                    }
                }
            }

            return context.Set<TMultiPart>().Where(e => e.CommitId == commitId).ToList();
        }

        /// <summary>
        /// Converts one DTO property onto the entity. Branch order matters: the
        /// NationalStatisticalInstitute branch must come before the general NomenclatureCode
        /// branch, which would otherwise also match it. Properties marked SkipUpdate, or with no
        /// writable entity counterpart, fall through every branch and are left untouched.
        /// </summary>
        private void AttributeCases<TDto, TEntity>(PropertyInfo prop, PropertyInfo item, TDto dto, TEntity entity, RisDbContext context, int? partId, int? entityId, List<OrganizationImportErrorDto> orgImportErrors)
            where TDto : IApplicationState
            where TEntity : Entity
        {
            //Non nomenclature (writable and new field)
            if (null != prop && prop.CanWrite &&
                !SkipUpdateAttribute.IsDeclared(item) &&
                !NomenclatureCodeAttribute.IsDeclared(item) &&
                !IsCommitAttribute.IsDeclared(item) &&
                !NomenclatureIdAttribute.IsDeclared(item))
            {
                // An identifier that is missing or contains "*" skips the uniqueness check entirely.
                if (dto.GetType() == typeof(ScientistBasicDto) && item.Name == "Uic" && (item.GetValue(dto, null) == null || item.GetValue(dto, null).ToString().Contains("*")))
                {
                    //nothing
                }
                else if (dto.GetType() == typeof(ScientistBasicDto) && item.Name == "Uic")
                {
                    // Looks for the draft being edited, meaning the Insert-state basic part with
                    // this part and entity id. Its current Uic may be kept even though it already
                    // appears in a live commit.
                    var existent = new ScientistBasicPart().GetAggregateRootIncludes(context)
                        .SingleOrDefault(e => e.Id == partId && e.Entity.Id == entityId && e.State == PartState.Insert);

                    string newUic = item.GetValue(dto, null).ToString().Trim();
                    // Searches commits in Actual, InitialReady or InitialDraft state for a basic
                    // part with the same trimmed Uic. Example: the new value "123 " becomes "123".
                    // If another commit holds "123" and the draft already holds "123", no error is
                    // raised; if the draft holds "456", Person_UicExists is reported.
                    if (context.Set<ScientistCommit>().Include(e => e.ScientistBasicPart.Entity).Where(e => e.State == CommitState.Actual || e.State == CommitState.InitialReady || e.State == CommitState.InitialDraft).Any(e => e.ScientistBasicPart.Entity.Uic.Trim() == newUic))
                    {
                        if (newUic != existent?.Entity?.Uic?.Trim())
                        {
                            validator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
                        }
                    }

                    prop.SetValue(entity, item.GetGetMethod().Invoke(dto, null), null);
                }

                prop.SetValue(entity, item.GetGetMethod().Invoke(dto, null), null);
            }
            //NomenclatureCode
            else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && NomenclatureCodeAttribute.IsDeclared(item) && item.Name == "NationalStatisticalInstitute")
            {
                // The DTO value is a nomenclature object. Only its Code and ForDoctors are read,
                // and the matching row id is written to the entity's "<Name>Id" property.
                var value = item.GetValue(dto, null);
                var nomProp = entity.GetType().GetProperty(item.Name + "Id");

                if (value != null)
                {
                    string code = value.GetType().GetProperty("Code").GetValue(value, null).ToString();
                    // Gets the DbSet for the entity property's declared type by invoking the
                    // context's first generic Set method. The table searched is therefore chosen
                    // by the entity's type, not the DTO's.
                    var nomNsiCode = context.GetType().GetMethods()
                        .First(m => m.Name == "Set" && m.IsGenericMethod)
                        .MakeGenericMethod(prop.PropertyType)
                        .Invoke(context, null);
                    bool? forDoctors = (bool?)value.GetType().GetProperty("ForDoctors").GetValue(value, null);
                    // A non-null ForDoctors must match exactly. A null ForDoctors accepts rows
                    // where ForDoctors is false or null. SingleOrDefault throws if the code
                    // matches more than one row.
                    var nomEntityId = ((IQueryable<NomenclatureNsiCode>)nomNsiCode).SingleOrDefault(e => e.Code == code && (forDoctors != null ? e.ForDoctors == forDoctors : e.ForDoctors != true))?.Id;

                    if (!nomEntityId.HasValue)
                    {
                        OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.NomenclatureByCodeNotFound };
                        error.CreateTextForNomCodeNotFound(item.Name, code);
                        orgImportErrors.Add(error);
                        // On a missing code the error is recorded and the method returns, so the
                        // entity's foreign key keeps its previous value.
                        return;
                    }

                    nomProp.SetValue(entity, nomEntityId, null);
                }
                else
                {
                    // A null DTO value clears the foreign key.
                    nomProp.SetValue(entity, null, null);
                }
            }
            //NomenclatureCode
            else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && NomenclatureCodeAttribute.IsDeclared(item))
            {
                var value = item.GetValue(dto, null);
                var nomProp = entity.GetType().GetProperty(item.Name + "Id");

                if (value != null)
                {
                    string code = value.GetType().GetProperty("Code").GetValue(value, null).ToString();
                    var nomCode = context.GetType().GetMethods()
                        .First(m => m.Name == "Set" && m.IsGenericMethod)
                        .MakeGenericMethod(prop.PropertyType)
                        .Invoke(context, null);
                    // Same lookup as above, but by Code alone.
                    var nomEntityId = ((IQueryable<NomenclatureCode>)nomCode).SingleOrDefault(e => e.Code == code)?.Id;

                    if (!nomEntityId.HasValue)
                    {
                        OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.NomenclatureByCodeNotFound };
                        error.CreateTextForNomCodeNotFound(item.Name, code);
                        orgImportErrors.Add(error);
                        return;
                    }

                    nomProp.SetValue(entity, nomEntityId, null);
                }
                else
                {
                    nomProp.SetValue(entity, null, null);
                }
            }
            //NomenclatureId
            else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && NomenclatureIdAttribute.IsDeclared(item))
            {
                var value = item.GetValue(dto, null);
                var nomProp = entity.GetType().GetProperty(item.Name + "Id");

                if (value != null)
                {
                    // The DTO already carries the nomenclature id, so no database lookup is made.
                    // Its Id property must hold a boxed int for the cast to work.
                    int nomId = (int)value.GetType().GetProperty("Id").GetValue(value, null);
                    nomProp.SetValue(entity, nomId, null);
                }
                else
                {
                    nomProp.SetValue(entity, null, null);
                }
            }
            //EntityCommit
            else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && IsCommitAttribute.IsDeclared(item))
            {
                var value = item.GetValue(dto, null);
                // The foreign key name comes from the property name. Example: "OrganizationCommit"
                // becomes "OrganizationLot", so the id is written to OrganizationLotId.
                string entityLotName = item.Name.Replace("Commit", "Lot");

                var commitIdProp = entity.GetType().GetProperty(entityLotName + "Id");
                if (value != null)
                {
                    // The referenced lot is identified by its Number.
                    int? number = (int)value.GetType().GetProperty("Number").GetValue(value, null);

                    PropertyInfo lot;
                    // The Lot property's type decides which set to search. An empty navigation
                    // property is instantiated only to reach that type.
                    if (prop.GetValue(entity, null) != null)
                        lot = prop.GetValue(entity, null).GetType().GetProperty("Lot");
                    else
                        lot = Activator.CreateInstance(prop.PropertyType).GetType().GetProperty("Lot");

                    var nomCode = context.GetType().GetMethods()
                        .First(m => m.Name == "Set" && m.IsGenericMethod)
                        .MakeGenericMethod(lot.PropertyType)
                        .Invoke(context, null);

                    var commitIdValue = ((IQueryable<Lot>)nomCode).SingleOrDefault(e => e.Number == number)?.Id;

                    // Unlike the nomenclature branches, a missing lot records an error without
                    // returning, so the navigation property below is still cleared.
                    if (!commitIdValue.HasValue)
                    {
                        OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.CommitNotFound };
                        error.CreateTextForCommitNotFound(item.Name, number);
                        orgImportErrors.Add(error);
                    }
                    else
                    {
                        commitIdProp.SetValue(entity, commitIdValue, null);
                    }
                }
                else
                {
                    commitIdProp.SetValue(entity, null, null);
                }

                // The navigation property is set to null so that only the foreign-key id written
                // above describes the reference.
                prop.SetValue(entity, null, null);
            }
        }

        /// <summary>
        /// Resolves nomenclature and commit references for one child entity built from a collection
        /// item. The entity parameter is the DTO item and instance is the new child. A null DTO
        /// value returns at once, leaving the child's foreign key at its default rather than
        /// setting it to null.
        /// </summary>
        private void PopulateCollectionProperties<TEntity>(PropertyInfo prop, PropertyInfo item, object entity, TEntity instance, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
            where TEntity : Entity
        {
            if (item.GetValue(entity, null) != null)
            {
                //NomenclatureCode
                if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && NomenclatureCodeAttribute.IsDeclared(item))
                {
                    var value = item.GetValue(entity, null);
                    // The child's foreign key is "<Name>Id", filled with the id of the row
                    // matching the DTO value's Code.
                    var nomProp = instance.GetType().GetProperty(item.Name + "Id");

                    if (value != null)
                    {
                        string code = value.GetType().GetProperty("Code").GetValue(value, null).ToString();
                        var nomCode = context.GetType().GetMethods()
                            .First(m => m.Name == "Set" && m.IsGenericMethod)
                            .MakeGenericMethod(prop.PropertyType)
                            .Invoke(context, null);
                        var entityId = ((IQueryable<NomenclatureCode>)nomCode).SingleOrDefault(e => e.Code == code)?.Id;
                        if (!entityId.HasValue)
                        {
                            OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.NomenclatureByCodeNotFound };
                            error.CreateTextForNomCodeNotFound(item.Name, code);
                            orgImportErrors.Add(error);
                            // The return leaves this child's key unset, but the caller continues
                            // with the child's other properties.
                            return;
                        }

                        nomProp.SetValue(instance, entityId, null);
                    }
                    else
                    {
                        nomProp.SetValue(instance, null, null);
                    }
                }
                //NomenclatureId
                else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && NomenclatureIdAttribute.IsDeclared(item))
                {
                    var value = item.GetValue(entity, null);
                    var nomProp = instance.GetType().GetProperty(item.Name + "Id");

                    if (value != null)
                    {
                        // The DTO already carries the id. It must be a boxed int.
                        int nomId = (int)value.GetType().GetProperty("Id").GetValue(value, null);
                        nomProp.SetValue(instance, nomId, null);
                    }
                    else
                    {
                        nomProp.SetValue(instance, null, null);
                    }
                }
                //EntityCommit
                else if (null != prop && prop.CanWrite && !SkipUpdateAttribute.IsDeclared(item) && IsCommitAttribute.IsDeclared(item))
                {
                    var value = item.GetValue(entity, null);
                    // "Commit" is dropped and "LotId" appended. Example: "OrganizationCommit"
                    // becomes OrganizationLotId, the same name AttributeCases derives.
                    string entityLotName = item.Name.Replace("Commit", "");

                    var commitIdProp = instance.GetType().GetProperty(entityLotName + "LotId");
                    if (value != null)
                    {
                        int? number = (int)value.GetType().GetProperty("Number").GetValue(value, null);

                        PropertyInfo lot;
                        if (prop.GetValue(instance, null) != null)
                            lot = prop.GetValue(instance, null).GetType().GetProperty("Lot");
                        else
                            lot = Activator.CreateInstance(prop.PropertyType).GetType().GetProperty("Lot");

                        var nomCode = context.GetType().GetMethods()
                            .First(m => m.Name == "Set" && m.IsGenericMethod)
                            .MakeGenericMethod(lot.PropertyType)
                            .Invoke(context, null);
                        // SingleOrDefault throws if two lots share a Number.
                        var commitIdValue = ((IQueryable<Lot>)nomCode).SingleOrDefault(e => e.Number == number)?.Id;
                        if (!commitIdValue.HasValue)
                        {
                            OrganizationImportErrorDto error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.CommitNotFound };
                            error.CreateTextForCommitNotFound(item.Name, number);
                            orgImportErrors.Add(error);
                        }
                        else
                        {
                            commitIdProp.SetValue(instance, commitIdValue, null);
                        }
                    }
                    else
                    {
                        commitIdProp.SetValue(instance, null, null);
                    }

                    // As in AttributeCases, the child keeps only the lot foreign key and its
                    // navigation property is cleared.
                    prop.SetValue(instance, null, null);
                }

            }
        }
    }
}
