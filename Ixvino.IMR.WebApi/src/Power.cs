/*
 * Maintains KR_POWER rows as a tree linked by PK_PARENT, where deleting only sets the DR flag and
 * the read methods skip rows with DR set. Save either adds a row or copies the editable fields
 * onto the stored row. ChangeSort moves a row under a new parent. Both go through RestructureSort,
 * which rewrites SSORT across a sibling group. Delete marks a row and all its descendants through
 * the recursive LoopDelete, then hands the collected keys to RolePower. Stored rows with SISSYSTEM
 * set are left unchanged by Save and Delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 权限管理
    /// </summary>
    public class Power:BaseApi
    {
        /// <summary>
        /// 获取权限列表
        /// </summary>
        /// <returns></returns>
        public List<KR_POWER> GetList(Guid? pk_upper_entity=null)
        {
            List<KR_POWER> list = new List<KR_POWER>();
            
            if (pk_upper_entity != null)
            {
                // With an upper entity, rows of that entity come back together with every
                // SISSYSTEM row of any entity; descending SSORT puts the top entry first, matching
                // how RestructureSort numbers rows.
                list = db.KR_POWER.Where(row => (!row.DR) && (row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) || row.SISSYSTEM)).OrderByDescending(row => row.SSORT).ToList();
            }
            else 
            {
                // Without a filter every row lacking DR is returned; ChangeSort uses this form for
                // its result.
                list = db.KR_POWER.Where(row => (!row.DR)).OrderByDescending(row => row.SSORT).ToList();
            }
            return list;
        }

        /// <summary>
        /// 获取权限详情
        /// </summary>
        /// <param name="pk">PK</param>
        /// <returns></returns>
        public KR_POWER GetByPK(Guid PK)
        {
            // Single throws when no undeleted row has this PK, so callers never get null.
            KR_POWER power = db.KR_POWER.Single(row => row.PK == PK && !row.DR);
            return power;
        }

        /// <summary>
        /// 根据编码获取，用于胡查验证不允许重码
        /// </summary>
        /// <param name="spowercode"></param>
        /// <returns></returns>
        public KR_POWER GetByCode(Guid pk_upper_entity, String spowercode)
        {
            // Null means the code is unused within this upper entity, so callers can reject a
            // duplicate before saving; more than one match throws.
            KR_POWER power = db.KR_POWER.SingleOrDefault(row => row.PK_UPPER_ENTITY==pk_upper_entity  && row.SPOWERCODE == spowercode && !row.DR);
            return power;
        }

        public KR_POWER GetNew()
        {
            KR_POWER power = new KR_POWER();
            power.SINPUTTIME = DateTime.Now;
            power.SINPUTUSER = LoginUser.User.SLOGINNAME;
            power.SCATEGORY = KR_POWER_SGATEGORY.编辑工具;
            return power;
        }

        public KR_POWER Save(KR_POWER power)
        {
            // A PK that matches no undeleted row is treated as new.
            KR_POWER powerModel = db.KR_POWER.SingleOrDefault(row => row.PK == power.PK && !row.DR);
            if (powerModel == null)
            {
                db.KR_POWER.Add(power);
                powerModel = power;
                //重构排序
                List<KR_POWER> powerModels = new List<KR_POWER>();
                //调用重置排序方法
                RestructureSort(powerModels, power, power.SSORT);
                //保存
                db.SaveChanges();
            }
            else
            {
                
                // Stored system rows come back as they are, with no incoming value applied and
                // nothing saved.
                if (powerModel.SISSYSTEM)
                {
                    return powerModel;
                }
                // Edits force SISSYSTEM off and reset the category; SSORT is not copied, so
                // reordering goes through ChangeSort.
                powerModel.SISSYSTEM = false;
                powerModel.SCATEGORY = KR_POWER_SGATEGORY.编辑工具;
                powerModel.PK_COMPANY = power.PK_COMPANY;
                powerModel.PK_PARENT = power.PK_PARENT;
                powerModel.PK_PROJECT = power.PK_PROJECT;
                powerModel.PK_UPPER_ENTITY = power.PK_UPPER_ENTITY;
                powerModel.SPAGEURL = power.SPAGEURL;
                powerModel.SPARAMETERS = power.SPARAMETERS;
                powerModel.SPOWERCODE = power.SPOWERCODE;
                powerModel.SPOWERNAME = power.SPOWERNAME;
                powerModel.STYPE = power.STYPE;
                powerModel.SPOWERNAME = power.SPOWERNAME;
                powerModel.SMEMO = power.SMEMO;
                powerModel.SLASTTIME = System.DateTime.Now;
                powerModel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int changed = db.SaveChanges();
            return powerModel;
        }

        public List<KR_POWER> ChangeSort(KR_POWER power)
        {
            //获取实体

            //获取实体所操作的数据

            List<KR_POWER> powerModels = new List<KR_POWER>();
            // Only PK_PARENT and SSORT are taken from the argument; SSORT serves as the target
            // position.
            KR_POWER powerModel= db.KR_POWER.SingleOrDefault(row=>row.PK==power.PK && !row.DR);

            powerModel.PK_PARENT = power.PK_PARENT;
            //重构排序
            RestructureSort(powerModels, powerModel, power.SSORT);
            //保存
            int changed = db.SaveChanges();
            // The unfiltered list lets the caller redraw the whole tree in its new order.
            return GetList();
        }

        /// <summary>
        /// 判断不相同的情况下，需要更改相同PK_umodel的服务模型排序
        /// </summary>
        /// <param name="groupModels"></param>
        /// <param name="power"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private int RestructureSort(List<KR_POWER> groupModels, KR_POWER power, int index)
        {
                //需要重构排序
                var models = db.KR_POWER.Where(p => !p.DR && p.PK!=power.PK && p.PK_PARENT == power.PK_PARENT).OrderByDescending(m => m.SSORT).ToList();
                // Siblings share the row's PK_PARENT and exclude the row itself and DR rows, so
                // position 0 is the current top entry.
                groupModels.AddRange(models);
                int changed = 0;
                // With no siblings nothing is renumbered, the row keeps its incoming SSORT and 0
                // is returned.
                if (groupModels != null && groupModels.Count>0) 
                {
                    // An index past the end appends the row; a negative index makes Insert throw.
                    if (index >= groupModels.Count)
                    {
                        groupModels.Add(power);
                    }
                    else 
                    {
                        groupModels.Insert(index, power);
                    }
                    // SSORT counts down from Count to 1 in list order: siblings A=3, B=2, C=1 with
                    // index 1 give [A, row, B, C], then A=4, row=3, B=2, C=1.
                    var i = groupModels.Count;
                    foreach (KR_POWER p in groupModels)
                    {
                        p.SSORT = i;
                        changed++;
                        i--;
                    }
                        

                }
            
            return changed;
        }

        /// <summary>
        /// 删除权限
        /// 循环查找权限，
        /// </summary>
        /// <param name="pk">PK</param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            int changed = 0;

            // No DR filter here; Single throws for an unknown PK.
            KR_POWER power = db.KR_POWER.Single(row => row.PK == PK);
            if (!power.SISSYSTEM)
            {
                power.DR = true;
                power.SLASTTIME = System.DateTime.Now;
                power.SLASTUSER = LoginUser.User.SLOGINNAME;

                //关系删除：1、对应页面 2、角色权限
                List<Guid> PKs = new List<Guid>();
                PKs.Add(power.PK);
                // PKs starts with the row itself, then LoopDelete appends every undeleted
                // descendant depth first.
                LoopDelete(power.PK, PKs);
                RolePower rp = new RolePower();
                rp.TransmitLoginUser(LoginUser);
                rp.DeleteByRelationPK(PKs);

                changed = db.SaveChanges();
            }


            return changed;
        }

        /// <summary>
        /// Each undeleted child is marked DR and stamped, its PK recorded, and its own children
        /// handled before the next sibling.
        /// </summary>
        private void LoopDelete(Guid PK, List<Guid> PKs)
        {
            //查找属于他的下一级权限
            List<KR_POWER> powers = db.KR_POWER.Where(row => row.PK_PARENT == PK && !row.DR).ToList();
            if (powers != null && powers.Count > 0)
            {
                //先删除掉下级权限，再继续循环
                foreach (KR_POWER power in powers)
                {
                    power.DR = true;
                    power.SLASTTIME = System.DateTime.Now;
                    power.SLASTUSER = LoginUser.User.SLOGINNAME;
                    PKs.Add(power.PK);
                    LoopDelete(power.PK, PKs);
                }
            }
        }
    }
}
