/*
 * Copies entity objects into DTO objects by reflection, matching properties by name. ExportParts
 * walks a collection of entities and calls ExportSingleParts once per entity. It passes the state
 * read from the multiPart list at the same index. ExportSingleParts creates the DTO, sets
 * InitialPartId and State, and then copies each property. Properties marked with nomenclature
 * attributes go to PopulateNomenclatureDtos, and those marked as commits go to PopulateCommitDtos,
 * which may query the context; list properties get one nested level of the same split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriZa.Infrastructure;
using System.Collections;
using System.Reflection;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.Attributes;


namespace LanriZa.Application.Services
{
    public class ApplicationExportPartsService
    {
		public dynamic ExportSingleParts<TEntity>(TEntity singlePartEntity, Type dtoType, Type partType, RisDbContext context, PartState? currentPartState)
			where TEntity : Entity
		{
			if (singlePartEntity != null)
			{
				var singlePartDto = Activator.CreateInstance(dtoType);

				if (partType != null)
				{
					var initialPartIdProperty = singlePartDto.GetType().GetProperty("InitialPartId");
					// Gets the DbSet for partType by calling the first generic method named Set on
					// the context, then takes the first row whose EntityId equals the entity's Id;
					// First throws if no row matches.
					initialPartIdProperty.SetValue(singlePartDto, ((IQueryable<Part<TEntity>>)context.GetType().GetMethods().First(m => m.Name == "Set" && m.IsGenericMethod).MakeGenericMethod(partType).Invoke(context, null)).First(e => e.EntityId == singlePartEntity.Id).InitialPartId);
                }

                var stateProperty = singlePartDto.GetType().GetProperty("State");
                // A Deleted state is reported as HaveChanges; every other value, including null,
                // passes through unchanged.
                stateProperty.SetValue(singlePartDto, currentPartState == PartState.Deleted ? PartState.HaveChanges : currentPartState);

                foreach (var item in ((dynamic)singlePartEntity).GetType().GetProperties())
				{
					var prop = singlePartDto.GetType().GetProperty(item.Name);

					// Only generic properties whose current value is an IList take this branch; a
					// null list falls through to the plain or attribute branches below.
					if (null != prop && prop.CanWrite && item.PropertyType.IsGenericType && item.GetValue(singlePartEntity, null) is IList)
					{
						var list = ((dynamic)singlePartEntity).GetType().GetProperty(prop.Name).GetValue(singlePartEntity, null);
						// The element type comes from the DTO property's generic argument, not
						// from the entity list, so each element is a fresh DTO type instance.
						var newlist = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(prop.PropertyType.GetGenericArguments()));

						// Elements are cast to Entity, so a non-Entity element throws; null
						// elements are skipped and add nothing to the new list.
						foreach (var generixItem in ((IEnumerable)list).Cast<Entity>().ToList())
						{
							if (generixItem == null)
							{
								continue;
							}

							var generixInstance = Activator.CreateInstance(prop.PropertyType.GetGenericArguments()[0]);
							// The element is added before it is filled, which works because the
							// list holds the same reference that the loop below populates.
							newlist.Add(generixInstance);

							foreach (var subItem in generixItem.GetType().GetProperties())
							{
								var innerProp = generixInstance.GetType().GetProperty(subItem.Name);

								// Uses the same three-way split as the top-level properties: a
								// plain copy unless a nomenclature or commit attribute is
								// declared.
								if (null != innerProp && innerProp.CanWrite && !NomenclatureCodeAttribute.IsDeclared(innerProp) && !NomenclatureIdAttribute.IsDeclared(innerProp) && !IsCommitAttribute.IsDeclared(innerProp))
								{
									innerProp.SetValue(generixInstance, subItem.GetGetMethod().Invoke(generixItem, null));
								}
								else if (null != innerProp && innerProp.CanWrite && (NomenclatureCodeAttribute.IsDeclared(innerProp) || NomenclatureIdAttribute.IsDeclared(innerProp)))
								{
									PopulateNomenclatureDtos(innerProp, subItem, generixItem, generixInstance);
								}
								else if (null != innerProp && innerProp.CanWrite && IsCommitAttribute.IsDeclared(innerProp))
								{
									PopulateCommitDtos(innerProp, subItem, generixItem, generixInstance, context);
								}
							}
						}

						prop.SetValue(singlePartDto, newlist);
					}
					else if (null != prop && prop.CanWrite && !NomenclatureCodeAttribute.IsDeclared(prop) && !NomenclatureIdAttribute.IsDeclared(prop) && !IsCommitAttribute.IsDeclared(prop))
					{
						prop.SetValue(singlePartDto, item.GetGetMethod().Invoke(singlePartEntity, null));
					}
					else if (null != prop && prop.CanWrite && (NomenclatureCodeAttribute.IsDeclared(prop) || NomenclatureIdAttribute.IsDeclared(prop)))
					{
						PopulateNomenclatureDtos(prop, item, singlePartEntity, singlePartDto);
					}
					else if (null != prop && prop.CanWrite && IsCommitAttribute.IsDeclared(prop))
					{
						PopulateCommitDtos(prop, item, singlePartEntity, singlePartDto, context);
					}
				}
				return singlePartDto;
			}
			return null;
		}
		public dynamic ExportParts<TEntity, TPart>(ICollection<TEntity> multiPartEntity, Type dtoType, Type partType, RisDbContext context, List<TPart> multiPart)
			where TEntity : Entity
			where TPart : class
		{
			// multiPartEntity must not be null; an empty collection returns null rather than an
			// empty list.
			if (multiPartEntity.Count > 0)
			{
				IList multiPartDto = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(dtoType));

				int index = 0;

				foreach (var item in multiPartEntity)
				{
					// multiPart must have at least as many items as multiPartEntity, and each item
					// needs a State property that holds a PartState; entity i is given the state
					// of multiPart[i].
					multiPartDto.Add(ExportSingleParts(item, dtoType, partType, context, (PartState)multiPart[index].GetType().GetProperty("State").GetValue(multiPart[index], null)));
					index++;
				}
				return multiPartDto;
			}
			return null;
		}

		/// <summary>
		/// Creates an instance of the DTO property's type and copies same-named writable properties
		/// from the referenced object; a null reference leaves the target property untouched.
		/// </summary>
		public void PopulateNomenclatureDtos<TEntity>(PropertyInfo prop, PropertyInfo item, TEntity singlePartEntity, Object instance)
			 where TEntity : Entity
		{
			if(item.GetValue(singlePartEntity,null) != null)
			{
				var nomenvlatura = Activator.CreateInstance(prop.PropertyType);

				foreach(var key in item.GetValue(singlePartEntity, null).GetType().GetProperties())
				{
					var innerProp = nomenvlatura.GetType().GetProperty(key.Name);

					if (null != innerProp && innerProp.CanWrite)
					{
						innerProp.SetValue(nomenvlatura, key.GetGetMethod().Invoke(((dynamic)item.GetValue(singlePartEntity, null)), null));
					}
				}

				// The target type must have NameAlt and Name properties, or GetProperty returns
				// null and this throws. A null NameAlt takes Name, so Name "X" with NameAlt null
				// ends with both set to "X".
				if (nomenvlatura.GetType().GetProperty("NameAlt").GetValue(nomenvlatura, null) == null)
				{
					nomenvlatura.GetType().GetProperty("NameAlt").SetValue(nomenvlatura, nomenvlatura.GetType().GetProperty("Name").GetValue(nomenvlatura, null));
				}

				prop.SetValue(instance, nomenvlatura);
			}				
		}

		/// <summary>
		/// Builds the commit DTO from the referenced object in two ways: a LotId property triggers
		/// a lookup of the lot's Number, and each property whose name contains BasicPart has its
		/// Entity member copied by name.
		/// </summary>
		public void PopulateCommitDtos<TEntity>(PropertyInfo prop, PropertyInfo item, TEntity singlePartEntity, Object instance, RisDbContext context)
		   where TEntity : Entity
		{
			if (item.GetValue(singlePartEntity, null) != null)
			{
				var commit = Activator.CreateInstance(prop.PropertyType);

				foreach (var key in item.GetValue(singlePartEntity, null).GetType().GetProperties())
				{
					if (key.Name == "LotId")
					{
						// LotId must hold a non-null int. The Lot property only supplies the set
						// type, and Single throws unless exactly one lot has that Id.
						int lotId = (int)key.GetValue(item.GetValue(singlePartEntity, null), null);

						var lotProp = item.GetValue(singlePartEntity, null).GetType().GetProperty("Lot");

						var lotNumber = ((IQueryable<Lot>)context.GetType().GetMethods().First(m => m.Name == "Set" && m.IsGenericMethod).MakeGenericMethod(lotProp.PropertyType).Invoke(context, null)).Single(e => e.Id == lotId).Number;

						var innerNumberProp = commit.GetType().GetProperty("Number");

						if (null != innerNumberProp && innerNumberProp.CanWrite)
						{
							innerNumberProp.SetValue(commit, lotNumber);
						}
					}
					// Runs for every matching property, so a later BasicPart match overwrites
					// values copied from an earlier one; each matched value must be non-null.
					if (key.Name.Contains("BasicPart"))
					{
						foreach (var i in key.GetValue(item.GetValue(singlePartEntity, null), null).GetType().GetProperties())
						{
							if (i.Name == "Entity")
							{
								foreach (var value in i.GetValue(key.GetValue(item.GetValue(singlePartEntity, null), null), null).GetType().GetProperties())
								{
									var innerProp = commit.GetType().GetProperty(value.Name);
									if (null != innerProp && innerProp.CanWrite)
									{
										innerProp.SetValue(commit, value.GetGetMethod().Invoke(i.GetValue(key.GetValue(item.GetValue(singlePartEntity, null), null), null), null));
									}
								}

								// Applies the same NameAlt-from-Name fallback as for nomenclature,
								// after each Entity copy.
								if (commit.GetType().GetProperty("NameAlt").GetValue(commit, null) == null)
								{
									commit.GetType().GetProperty("NameAlt").SetValue(commit, commit.GetType().GetProperty("Name").GetValue(commit, null));
								}
							}
						}
					}
				}
				prop.SetValue(instance, commit);
			}
		}
	}
}
