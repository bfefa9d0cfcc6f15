/*
 * Serves KR_PROG pages and their KR_PROG_CODE rows, which Save keys by the page's PK. Save writes
 * both in one step and caps inserts per upper entity, while Delete marks both with DR.
 * GetModelForBuild gathers a page with the data pages, code rows and KR_VARIABLE rows of its upper
 * entity, and GetListByFolder pages through the programs in a set of folders. compile only
 * compiles submitted C# through Roslyn scripting and reports the diagnostics as text, without
 * running the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    public class Prog : BaseApi
    {
        /// <summary>
        /// 编译代码
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public String compile(String code) 
        {
            // Compile only builds the script, so the submitted code is never executed here.
            var script = CSharpScript.Create<String>(code);
            
            var errors = script.Compile();
            string messages = "";
            // Each diagnostic becomes a timestamped entry with location, id and message, ended by
            // a semicolon.
            foreach (Microsoft.CodeAnalysis.Diagnostic error in errors)
            {
                messages = messages+(DateTimeOffset.Now.ToString() + " Line number: " + error.Location + " Error Number: " + error.Id + " Message: " + error.GetMessage() + ";");
            }
            // An empty string means no diagnostic came back, reported as a timestamped success
            // text.
            if (String.IsNullOrEmpty(messages))
            {
                return DateTimeOffset.Now.ToString() + " 编译成功";
            }
            else 
            {
                return messages;
            }
            
        }

        /// <summary>
        /// 获取行对象
        /// </summary>
        /// <returns></returns>
        public KR_PROG GetNew()
        {
            KR_PROG prog = new KR_PROG();
            prog.SINPUTTIME = DateTime.Now;
            prog.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return prog;
        }

        public Object GetListByFolder(Guid pk_folder, int pageIndex, int pageSize=10)
        {
            var folderModel = new Folder();

            // The PKs of the returned folders limit which pages are searched.
            var list = folderModel.GetFolderAndSubsetsByPK(pk_folder);

            int total = 0;

            List<KR_PROG> progs = new List<KR_PROG>();

            // A null or empty folder list leaves total at 0 and the list empty.
            if (list?.Count > 0)
            {
                List<Guid> pk_folders = new List<Guid>();
                list.ForEach(f => pk_folders.Add(f.PK));
                // Sorting by SPROGCODE gives Skip and Take a fixed order.
                var progList = db.KR_PROG.Where(row => !row.DR && row.PK_FOLDER.HasValue && pk_folders.Contains(row.PK_FOLDER.Value)).OrderBy(row => row.SPROGCODE);
                total = progList.Count();
                // pageIndex is 0-based: with pageSize 10 and total 25, index 2 skips 20 and
                // returns 5 rows, while index 3 fails the check and returns an empty list with
                // total still 25.
                if (total > pageIndex * pageSize)
                {
                    progs = progList.Skip(pageIndex * pageSize).Take(pageSize).ToList();
                } 
                            
            }
            
            return new { list= progs, total= total, pageSize=pageSize };
        }
        /// <summary>
        /// 获取页面数据
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        public KR_PROG GetByPK(Guid pk)
        {
            KR_PROG prog = db.KR_PROG.Single(row => row.PK == pk && !row.DR);
            return prog;
        }

        /// <summary>
        /// 获取页面详细信息
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        public KR_PROG_CODE GetCodeByPK(Guid pk)
        {
            // When no code row exists, an unsaved row stamped with the current user is returned
            // instead of null, without a PK assigned.
            KR_PROG_CODE prog_code = db.KR_PROG_CODE.SingleOrDefault(row => row.PK == pk && !row.DR);
            if (prog_code == null)
            {
                prog_code = new KR_PROG_CODE();
                prog_code.SINPUTTIME = DateTime.Now;
                prog_code.SINPUTUSER = LoginUser.User.SLOGINNAME;
                
            }
            return prog_code;
        }

       
        
        /// <summary>
        /// The array holds pages, codes and variables in that order, so callers read it by
        /// position.
        /// </summary>
        public Object[] GetModelForBuild(Guid pk)
        {
            //获取页面信息
            KR_PROG prog = db.KR_PROG.Single(row=>row.PK==pk && !row.DR);

            //获取页面代码
            KR_PROG_CODE pageCode = db.KR_PROG_CODE.SingleOrDefault(row => row.PK == pk && row.DR == false);

            //获取页面级别的变量
            List<KR_PROG> pages = db.KR_PROG.Where(row => row.PK_UPPER_ENTITY == prog.PK_UPPER_ENTITY && row.DR == false && row.STYPE == KR_PROG_STYPE.数据页面).ToList();
            // Only pages of STYPE 数据页面 are collected, and their keys select the matching code
            // rows.
            List<Guid> pks = new List<Guid>();
            foreach (KR_PROG pg in pages)
            {
                pks.Add(pg.PK);
            }

            List<KR_PROG_CODE> codes = db.KR_PROG_CODE.Where(row => row.DR == false && pks.Contains(row.PK) && row.PK_UPPER_ENTITY== prog.PK_UPPER_ENTITY).ToList();
            List<KR_VARIABLE> variables = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == prog.PK_UPPER_ENTITY).ToList();

            // The requested page is appended last; if it is itself a 数据页面 page it now appears
            // twice, and its code row can likewise appear twice.
            pages.Add(prog);

            if (pageCode != null)
                codes.Add(pageCode);

            object[] data = new object[] { pages, codes, variables };

            return data;
        }

        /// <summary>
        /// 保存页面
        /// </summary>
        /// <param name="prog"></param>
        /// <returns></returns>
        public KR_PROG Save(KR_PROG prog, String scode)
        {

            //页面信息
            KR_PROG progModel = db.KR_PROG.SingleOrDefault(row => row.PK == prog.PK);

            //无执行对象，添加
            if (progModel == null)
            {
                // The count covers undeleted pages of the same upper entity, and without a
                // KR_UPPER_ENTITY_LIMIT row the cap is 10.
                var count = db.KR_PROG.Where(row => !row.DR && row.PK_UPPER_ENTITY == prog.PK_UPPER_ENTITY).Count();
                KR_UPPER_ENTITY_LIMIT limit = db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == prog.PK_UPPER_ENTITY);
                //查询记录数，判断可用个数
                int total = 10;
                if (limit != null)
                {
                    total = limit.PRO_LIMIT;
                }
                //超出个数，修改提示
                if (count+1>total)
                {
                    // With a cap of 10 and 10 pages, 11 > 10 throws and reports 0 remaining; with
                    // 9 pages the add goes ahead.
                    throw new Exception(String.Format("添加失败！页面数超出个数限制，限制使用{0}个页面，剩余{1}个可用", total, total - count));
                }
                db.KR_PROG.Add(prog);
                progModel = prog;
            }
            else
            {
                // The lookup above has no DR filter, so a row with DR set is matched and updated
                // while its DR value stays as it is.
                progModel.BENABLE = prog.BENABLE;
                progModel.PK_FOLDER = prog.PK_FOLDER;
                progModel.PK_UPPER_ENTITY = prog.PK_UPPER_ENTITY;

                progModel.SCONDITIONTIME = prog.SCONDITIONTIME;
                progModel.SCONDITIONTIMEDELAY = prog.SCONDITIONTIMEDELAY;
                progModel.SCONDITIONTIMESTATIC = prog.SCONDITIONTIMESTATIC;
                progModel.SCONDITIONTYPE = prog.SCONDITIONTYPE;
                progModel.SCONDITIONVARCODE = prog.SCONDITIONVARCODE;

                progModel.SPERIODDAY = prog.SPERIODDAY;
                progModel.SPERIODHOUR = prog.SPERIODHOUR;
                progModel.SPERIODMINUTE = prog.SPERIODMINUTE;
                progModel.SPERIODSECOND = prog.SPERIODSECOND;
                progModel.SPERIODMONTH = prog.SPERIODMONTH;
                progModel.SPERIODTYPE = prog.SPERIODTYPE;
                progModel.SPERIODWEEK = prog.SPERIODWEEK;

                progModel.SPROGCODE = prog.SPROGCODE;
                progModel.SPROGINFO = prog.SPROGINFO;
                progModel.STYPE = prog.STYPE;
                progModel.SWHILEDELAY = prog.SWHILEDELAY;
                progModel.SMEMO = prog.SMEMO;
                progModel.SLASTTIME = System.DateTime.Now;
                progModel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // The code row shares the page's PK and is created or updated with scode, so page and
            // code are written by one SaveChanges call.
            KR_PROG_CODE codeModel = db.KR_PROG_CODE.SingleOrDefault(row => row.PK == prog.PK);

            //无数据，添加
            if (codeModel == null)
            {
                codeModel = new KR_PROG_CODE();
                // Taking progModel.PK keeps the code row keyed to its page, which GetCodeByPK and
                // Delete look it up by.
                codeModel.PK = progModel.PK;
                codeModel.PK_UPPER_ENTITY = prog.PK_UPPER_ENTITY;
                codeModel.SCODE = scode;
                codeModel.SINPUTTIME= DateTime.Now;
                codeModel.SINPUTUSER= LoginUser.User.SLOGINNAME;
                db.KR_PROG_CODE.Add(codeModel);
            }
            else
            {
                codeModel.PK_UPPER_ENTITY = prog.PK_UPPER_ENTITY;
                codeModel.SCODE = scode;
                codeModel.SLASTTIME = System.DateTime.Now;
                codeModel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int changed = db.SaveChanges();
            return progModel;
        }

        /// <summary>
        /// 删除页面
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            // Single throws for an unknown PK and, lacking a DR filter, also matches a page
            // already marked.
            KR_PROG prog = db.KR_PROG.Single(row => row.PK.Equals( PK ));
            prog.DR = true;
            prog.SLASTTIME = System.DateTime.Now;
            prog.SLASTUSER = LoginUser.User.SLOGINNAME;

            // A page without a code row is still marked; the returned count comes from
            // SaveChanges.
            KR_PROG_CODE prog_code = db.KR_PROG_CODE.SingleOrDefault(row => row.PK.Equals(PK));
            if (prog_code != null)
            {
                prog_code.DR = true;
                prog_code.SLASTTIME = System.DateTime.Now;
                prog_code.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int changed = db.SaveChanges();


            return changed;
        }
    }
}
