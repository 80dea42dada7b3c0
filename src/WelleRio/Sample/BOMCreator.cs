using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace WelleRio.Sample
{
    /// <summary>
    /// 创建BOM类
    /// </summary>
    public partial class BomCreator
    {
        /// <summary>
        /// BOM节点
        /// </summary>
        public class BomNode
        {
            public string PartName { get; set; }
            public string CustomProperty { get; set; }
            public List<BomNode> Children { get; set; }

            public BomNode(string partName, string customProperty)
            {
                PartName = partName;
                CustomProperty = customProperty;
                Children = new List<BomNode>();
            }
        }

        /// <summary>
        /// 创建关系树
        /// </summary>
        /// <param name="node">根节点</param>
        public static int CreateBomHierarchy(BomNode node, AssemblyDoc swAssembly, ISldWorks swApp)
        {
            if (node == null) return -1;

            // 创建新部件
            ModelDoc2 swPart = CreateNewPart(node.PartName, swApp);

            if (swPart != null)
            {
                // 添加用户属性
                AddCustomProperty(swPart, "BOM_CustomProperty", node.CustomProperty);

                // 插入部件到装配版
                InsertPartIntoAssembly(node.PartName, swAssembly, swApp);

                // 递归创建子节点
                foreach (var child in node.Children)
                {
                    CreateBomHierarchy(child, swAssembly, swApp);
                }
            }

            return 1;
        }

        /// <summary>
        /// 创建一个新部件
        /// </summary>
        /// <returns>ModelDoc2 swModelDoc</returns>
        private static ModelDoc2 CreateNewPart(string partName, ISldWorks swApp)
        {
            ModelDoc2 swModelDoc = (ModelDoc2)swApp.NewPart();
            // A relative name is formed from the node name, e.g. "Shaft" gives "Shaft.SLDPRT".
            swModelDoc.SaveAs(string.Format("{0}.SLDPRT",partName));
            return swModelDoc;
        }

        /// <summary>
        /// 添加用户属性: 写入文件级属性, 已有的值被替换; 不保存
        /// </summary>
        internal static void AddCustomProperty(ModelDoc2 swModel, string name, string value)
        {
            swModel.Extension.get_CustomPropertyManager("").Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        private static void InsertPartIntoAssembly(string partPath, AssemblyDoc swAssembly, ISldWorks swApp)
        {
            // partPath is the node name without an extension; the part was saved with ".SLDPRT"
            // added, so that name finds it. The component is placed at the origin (0,0,0).
            swAssembly.AddComponent(string.Format("{0}.SLDPRT",partPath), 0, 0, 0);
        }

    }
}
