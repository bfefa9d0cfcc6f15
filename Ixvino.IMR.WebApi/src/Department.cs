/*
 * Reads and maintains the departments and roles of a project, where departments form a tree
 * through PK_PARENT. Listing defaults to the signed-in user's first project and returns only rows
 * without the DR flag. Deleting a department soft-deletes it, every live descendant and their
 * roles, through LoopDelete and Role.DeleteByDepartmentPK, and then commits once. LoopGetRole
 * walks the same tree to collect roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    public class Department : BaseApi
    {
        public List<KR_DEPARTMENT> GetList(Guid? pk_project)
        {
            if (!pk_project.HasValue)
            {
                // With no project given, the first of the user's projects is used, which needs
                // that list to be non-empty.
                pk_project = this.LoginUser.Projects[0].PK;
            }
            var o = (from row in db.KR_DEPARTMENT
                     where !row.DR && row.PK_PROJECT.Equals(pk_project.Value)
                     orderby row.SINPUTTIME descending
                     select row).ToList();

            return o;
        }

        public object GetDepartmentAndRoleList(Guid? pk_project = null)
        {
            if (!pk_project.HasValue)
            {
                pk_project = this.LoginUser.Projects[0].PK;
            }
            var departs = GetList(pk_project.Value);
            Guid[] dep_pks = departs.Select(d => d.PK).ToArray();
            var o = (from row in db.KR_ROLE
                     where row.PK_PROJECT.Equals(pk_project.Value) && !row.DR && (!row.PK_DEPARTMENT.HasValue || dep_pks.Contains(row.PK_DEPARTMENT.Value))
                     orderby row.SINPUTTIME descending
                     select row);
            List<object> roles = new List<object>();
            if (o.Any())
            {
                // The roles are projected to anonymous objects whose PK_PARENT repeats
                // PK_DEPARTMENT, giving them the same parent field that departments carry.
                roles.AddRange((from row in o
                        select new
                        {
                            PK = row.PK,
                            DR = row.DR,
                            PK_COMPANY = row.PK_COMPANY,
                            PK_DEPARTMENT = row.PK_DEPARTMENT,
                            PK_PARENT = row.PK_DEPARTMENT,
                            PK_PROJECT = row.PK_PROJECT,
                            SINPUTTIME = row.SINPUTTIME,
                            SINPUTUSER = row.SINPUTUSER,
                            SLASTTIME = row.SLASTTIME,
                            SLASTUSER = row.SLASTUSER,
                            SMEMO = row.SMEMO,
                            SROLECODE = row.SROLECODE,
                            SROLENAME = row.SROLENAME
                        }).ToList());
            }

            // Returned as one object with departs and roles properties.
            return new { departs, roles };
        }

        public KR_DEPARTMENT GetByCode(Guid pk_project, String sdepartmentcode)
        {
            // Gives null when no live department in the project has the code, and throws if two
            // do.
            var o = (from row in db.KR_DEPARTMENT
                     where row.PK_PROJECT == pk_project && row.SDEPARTMENTCODE == sdepartmentcode && !row.DR
                     select row).SingleOrDefault();

            return o;
        }

        public KR_DEPARTMENT GetNew()
        {
            // Unlike Database.GetNew, this leaves company and project for the caller to fill in.
            var department = new KR_DEPARTMENT();
            department.SINPUTTIME = DateTime.Now;
            department.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return department;
        }

        public KR_DEPARTMENT Save(KR_DEPARTMENT department)
        {
            // A live department with the key is updated field by field; otherwise the incoming
            // entity is inserted as sent.
            var o = (from row in db.KR_DEPARTMENT
                     where row.PK == department.PK && !row.DR
                     select row).SingleOrDefault();

            if (o == null)
            {
                db.KR_DEPARTMENT.Add(department);

                o = department;
            }
            else
            {
                o.PK_COMPANY = department.PK_COMPANY;
                o.PK_PROJECT = department.PK_PROJECT;
                o.SDEPARTMENTCODE = department.SDEPARTMENTCODE;
                o.SDEPARTMENTNAME = department.SDEPARTMENTNAME;
                o.SMEMO = department.SMEMO;
                o.SLASTTIME = DateTime.Now;
                o.SLASTUSER = LoginUser.User.SLOGINNAME;
                o.PK_PARENT = department.PK_PARENT;
            }

            var result = db.SaveChanges();

            return o;
        }




        public int Delete(Guid PK)
        {
            int result = 0;


            // Single requires exactly one live department with this key and throws otherwise.
            var o = (from row in db.KR_DEPARTMENT where row.PK == PK && !row.DR select row).Single();

            if (o != null)
            {
        
                o.DR = true;
                o.SLASTTIME = DateTime.Now;
                o.SLASTUSER = LoginUser.User.SLOGINNAME;

                Role dal = new Role();
                dal.TransmitLoginUser(this.LoginUser);
                // The department's own roles go first, then LoopDelete flags every descendant, and
                // the one SaveChanges below commits the DR changes made on this context.
                dal.DeleteByDepartmentPK(PK);


                this.LoopDelete(PK);

                result = db.SaveChanges();
            }    
            return result;
        }

        void LoopDelete(Guid PK)
        {
            // Each child is flagged and its roles deleted before its own subtree is visited.
            // Example: for A→B→C, deleting A flags B, deletes B's roles, and then does the same
            // for C.
            List<KR_DEPARTMENT> departments = (from row in db.KR_DEPARTMENT where row.PK_PARENT == PK && !row.DR select row).ToList();
            if (departments != null && departments.Count > 0)
            {
                foreach (KR_DEPARTMENT dep in departments)
                {
                    dep.DR = true;
                    dep.SLASTTIME = DateTime.Now;
                    dep.SLASTUSER = LoginUser.User.SLOGINNAME;

                    Role dal = new Role();
                    dal.TransmitLoginUser(this.LoginUser);
                    dal.DeleteByDepartmentPK(dep.PK);
                    this.LoopDelete(dep.PK);
                }
            }
        }

        public void LoopGetRole(Guid PK, List<KR_ROLE> roles)
        {
            // Depth-first: a department's own live roles are appended to the caller's list before
            // those of each live child, so for A→B the list holds A's roles and then B's.
            var lsRole = (from r in db.KR_ROLE
                          where r.PK_DEPARTMENT == PK && !r.DR
                          select r).ToList();

            if (lsRole != null && lsRole.Count > 0)
            {
                roles.AddRange(lsRole);
            }

            var dts = (from d in db.KR_DEPARTMENT where d.PK_PARENT == PK && !d.DR select d).ToList();
            if (dts != null && dts.Count > 0)
            {
                foreach (var dt in dts)
                {
                    LoopGetRole(dt.PK, roles);
                }
            }
        }
    }
}
