using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 项目页面
    /// </summary>
    [Table("KR_PAGE")]
    [Comment("项目页面")]
    public class KR_PAGE : ModelBase
    {
        /// <summary>
        ///   项目主键
        /// </summary>
        [Column(Order = 1), Comment("项目主键")]
        public Guid PK_UPPER_ENTITY { get; set; }
        /// <summary>
        ///   用户文件夹主键
        /// </summary>
        [Column(Order = 2), Comment("用户文件夹主键999"), Index("PK_FOLDERINDEX")]
        [ForeignKey("PK_FOLDER")]
        public Guid? PK_FOLDER { get; set; }
        /// <summary>
        ///   页面Code
        /// </summary>
        [Column(Order = 31), Comment("页面Code"), Required, MaxLength(450), Index("PK_UPPER_ENTITY2INDEX", 1)]
        public String SPAGECODE { get; set; }
        /// <summary>
        ///   SPAGENAME
        /// </summary>
        [Column(Order = 32), Comment("SPAGENAME"), Required, MaxLength(4000)]
        public String SPAGENAME { get; set; }
        /// <summary>
        ///   SCREATORROLE
        /// </summary>
        [Column(Order = 33), Comment("SCREATORROLE"), MaxLength(4000)]
        public string SCREATORROLE { get; set; }

        /// <summary>
        ///   类型
        /// </summary>
        [Column(Order = 34), Comment("类型"), Required]
        public KR_PAGE_STYPE SPAGETYPE { get; set; }
        /// <summary>
        ///   SPAGEIMAGE
        /// </summary>
        [Column(Order = 35), Comment("SPAGEIMAGE"), MaxLength(450)]
        public String SPAGEIMAGE { get; set; }
        /// <summary>
        ///   SCLASS
        /// </summary>
        [Column(Order = 36), Comment("SCLASS"), MaxLength(450)]
        public string SCLASS { get; set; }
        /// <summary>
        ///   SEXTENDTYPE
        /// </summary>
        [Column(Order = 37), Comment("SEXTENDTYPE"), Required]
        public KR_PAGE_SEXTENDTYPE SEXTENDTYPE { get; set; }
        /// <summary>
        ///   索引页
        /// </summary>
        [Column(Order = 38), Comment("索引页"), Required, Index("PK_UPPER_ENTITY2INDEX", 0)]
        public Boolean BISINDEX { get; set; }
        /// <summary>
        ///   导航栏
        /// </summary>
        [Column(Order = 39), Comment("导航栏"), Required]
        public Boolean BISNAV { get; set; }
        /// <summary>
        ///   包含导航栏
        /// </summary>
        [Column(Order = 40), Comment("包含导航栏"), Required]
        public Boolean BISCONTAINNAV { get; set; }
        /// <summary>
        ///   在Bodyload是否显示header,注意:ios必须为false，否则会出现双header
        /// </summary>
        [Column(Order = 41), Comment("在Bodyload是否显示header,注意:ios必须为false，否则会出现双header"), Required]
        public Boolean BISSHOWHEADER { get; set; }
        /// <summary>
        /// TAG列表
        /// </summary>
        [Column(Order = 42), Comment("TAG列表")]
        public string STAGLIST { get; set; }

        /// <summary>
        /// TitleImage图片
        /// </summary>
        [Column(Order = 43), Comment("TitleImage图片")]
        public string STITLEIMG { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        [Column(Order = 44), Comment("Description")]
        public string SDESCRIPTION { get; set; }

    }

    /// <summary>
    /// 类型
    /// </summary>
    public enum KR_PAGE_STYPE
    {
        /// <summary>
        /// 普通
        /// </summary>
        [Comment("普通")]
        Normal = 1,
        /// <summary>
        /// 弹框
        /// </summary>
        [Comment("弹框")]
        Modal = 2

    }

    public enum KR_PAGE_SEXTENDTYPE
    {
        /// <summary>
        /// 无
        /// </summary>
        [Comment("无")]
        None = 0,
        /// <summary>
        /// 继承
        /// </summary>
        [Comment("继承")]
        Extend = 1,
        /// <summary>
        /// 公共页面
        /// </summary>
        [Comment("公共")]
        Public = 2

    }
}
