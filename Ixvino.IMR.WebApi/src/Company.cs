/*
 * Manages company records that are soft-deleted through the DR flag rather than removed, using the
 * db context and LoginUser supplied by BaseApi. GetList, which Save and Delete call to return a
 * refreshed list, shows only live rows. Edit and Save copy the same editable fields onto the
 * tracked entity and stamp the last-change time and user before saving. GetProjects builds, for
 * the logged-in user's company, one entry per live project with its admin user attached when one
 * is linked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Business;
using BProject = Ixvino.IMR.Model.Business.Project;
using Microsoft.EntityFrameworkCore;

namespace Ixvino.IMR.WebApi
{
    public class Company : BaseApi
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <returns></returns>
        public List<KR_COMPANY> GetList()
        {
            // Rows with DR set are left out, and the rest are ordered by SINPUTTIME descending, so
            // the newest company comes first.
            List<KR_COMPANY> lstmodel = db.KR_COMPANY.Where(row => !row.DR).OrderByDescending(row => row.SINPUTTIME).ToList();
          
            return lstmodel;
        }
        /// <summary>
        /// 获取新的用户信息，设置输入时间和输入人
        /// </summary>
        /// <returns></returns>
        public KR_COMPANY GetNew()
        {
            // Nothing is saved here; the model only comes back pre-filled with the input time and
            // login name.
            KR_COMPANY model = new KR_COMPANY();
            model.SINPUTTIME = DateTime.Now;
            model.SINPUTUSER = LoginUser.User.SLOGINNAME;
           
            return model;
        }
        /// <summary>
        /// 编辑公司
        /// </summary>
        /// <param name="company"></param>
        /// <returns></returns>
        public KR_COMPANY Edit(KR_COMPANY company)
        {
            // A soft-deleted company counts as missing, and SingleOrDefault throws if two live
            // rows share the PK.
            KR_COMPANY comModel = db.KR_COMPANY.Where(row => row.PK == company.PK && !row.DR).SingleOrDefault();
            if (comModel == null)
            {
                throw new Exception("当前公司不存在！");
            }
            // These checks run after the lookup, so a missing company is reported before an empty
            // name or phone.
            if (string.IsNullOrEmpty(company.SCOMPANYNAME))
            {
                throw new Exception("公司名称不能为空！");
            }
            if (string.IsNullOrEmpty(company.STEL))
            {
                throw new Exception("公司联系方式不能为空！");
            }
            //设置字段
            comModel.SCOMPANYNAME = company.SCOMPANYNAME;
            comModel.SCONTACT = company.SCONTACT;
            comModel.SSHORTNAME = company.SSHORTNAME;
            comModel.SNAMESPELL = company.SNAMESPELL;
            comModel.STEL = company.STEL;
            comModel.SMEMO = company.SMEMO;
            comModel.SLASTTIME = DateTime.Now;
            comModel.SLASTUSER = LoginUser.User.SLOGINNAME;
            //提交
            if (db.SaveChanges() > 0)
            {
                return comModel;
            }
            else
            {
                throw new Exception("公司信息修改失败！");
            }
        }

        /// <summary>
        /// 保存公司信息
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public List<KR_COMPANY> Save(KR_COMPANY model)
        {
            // Unlike Edit, this lookup does not filter on DR and the fields are not checked, so a
            // soft-deleted row is updated and stays hidden.
            KR_COMPANY comModel = db.KR_COMPANY.SingleOrDefault(row => row.PK == model.PK);
            if (comModel == null)
            {
                // The new entity is inserted exactly as supplied, with no time or user stamped
                // here.
                db.KR_COMPANY.Add(model);
            }
            else
            {
                comModel.SCOMPANYNAME = model.SCOMPANYNAME;
                comModel.SCONTACT = model.SCONTACT;
                comModel.SSHORTNAME = model.SSHORTNAME;
                comModel.SNAMESPELL = model.SNAMESPELL;
                comModel.STEL = model.STEL;
                comModel.SMEMO = model.SMEMO;
                comModel.SLASTTIME = DateTime.Now;
                comModel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            int result = db.SaveChanges();
            return GetList();
        }
        /// <summary>
        /// 删除公司信息
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public List<KR_COMPANY> Delete(Guid PK)
        {
            // Single throws when no row has this PK; setting DR hides the row from GetList and
            // GetByPK.
            KR_COMPANY model = db.KR_COMPANY.Single(row => row.PK == PK);
            model.DR = true;
            model.SLASTTIME = DateTime.Now;
            model.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetList();
        }
        /// <summary>
        /// 获取公司名下工程(系统管理员，商户管理员)
        /// </summary>
        /// <returns></returns>
        public List<BProject> GetProjects()
        {
            List<BProject> lstDatas = new List<BProject>();
            // With no logged-in user or no company, an empty list is returned.
            if (LoginUser == null || LoginUser.Company == null) return lstDatas;
            //查找项目信息，通过公司主键, 获取项目
            List<KR_PROJECT> lstprojectmodel = db.KR_PROJECT.Where(row => !row.DR && row.PK_COMPANY == LoginUser.Company.PK).ToList();
            // The project keys are copied into an array so that the Contains below filters the
            // link rows in one query.
            Guid[] pkprojs = new Guid[lstprojectmodel.Count];
            for (int i = 0; i < lstprojectmodel.Count; i++)
            {
                pkprojs[i] = lstprojectmodel[i].PK;
            }
            //获取项目管理员
            List<KR_USER_PROJECT> lstuserproj = db.KR_USER_PROJECT.Where(row => !row.DR && pkprojs.Contains(row.PK_PROJECT)).ToList();
            for(int i = 0; i < lstprojectmodel.Count; i++)
            {
                // This throws if a project has more than one admin link.
                var userproj = lstuserproj.SingleOrDefault(row => row.PK_PROJECT == lstprojectmodel[i].PK && row.BISADMIN.HasValue == true && row.BISADMIN.Value == true);
                BProject project = new BProject();
                project.ProjectModel = lstprojectmodel[i];
                if(userproj != null)
                {
                    // One extra query runs per project that has an admin, and Single throws if
                    // that user is deleted or missing.
                    project.AdminUserModel = db.KR_USER.Single(row => !row.DR && row.PK == userproj.PK_USER);
                }
                lstDatas.Add(project);
            }
            return lstDatas;
        }
        /// <summary>
        /// 根据pk号获取模型
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public KR_COMPANY GetByPK(Guid PK)
        {
            // Returns null for a missing or soft-deleted company.
            KR_COMPANY model = db.KR_COMPANY.Where(row => row.PK == PK && !row.DR).FirstOrDefault();
            return model;
        }
    }
}
