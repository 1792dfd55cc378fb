/*
 * Builds the help text for Excel template printing as a list of paragraph strings. GetInstruction
 * appends one entry per topic, in a fixed order. Most entries go through JoinString, which adds an
 * empty line at the start and end and then passes the lines to MergeStringWithLineBreak to be
 * joined with CRLF. The prose comes from ResManager.LoadKDString, which is given a Chinese text
 * and a key. The class keeps no state, so each call builds a new list that the caller owns.
 */
using Kingdee.BOS.Resource;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.ExcelPrint.Core.Export.Template
{
    /// <summary>
    /// Static holder with no fields; the methods here share no data with each other.
    /// </summary>
    public static class Instruction
    {
        /// <summary>
        /// Returns 21 entries whose order matches the Add calls below, so inserting an entry shifts
        /// the position of every later entry. Each call builds a new list and fetches every text
        /// again.
        /// </summary>
        public static List<string> GetInstruction()
        {
            List<string> instruction = new List<string>() { };
            // Fetched once and reused as a lead-in line in several entries. In the number-style
            // entry it is also prefixed to untranslated example text by plain concatenation.
            string exampleLiteral = ResManager.LoadKDString("举例：", "00222215030033029");

            // The reference line uses string.Format so that the localized pattern's {0}
            // placeholder receives a fixed value that is not passed through LoadKDString.
            instruction.Add(JoinString(ResManager.LoadKDString("参考资料：【合集】单据套打支持Excel模板打印，从入门到精通", "00222215030033011"), string.Format(ResManager.LoadKDString("原文链接：{0}", "00222215030033012"), "https://support.vendor.example/article/excel-template-print")));
            // The empty string in this argument list becomes a blank line. JoinString("a", "",
            // "b") gives "\r\na\r\n\r\nb\r\n", which separates the general description from the
            // numbered list of the four sheets.
            instruction.Add(JoinString(ResManager.LoadKDString("欢迎使用 Excel 模板打印！ ", "00222215030033013"),
                ResManager.LoadKDString("总体说明： Excel 模板打印是一种使用 Excel 文件作为模板的打印方式，利用 Excel 软件的排版样式、单元格属性及内置函数来设计打印模板。", "00222215030033014"),
                ResManager.LoadKDString("新建的 Excel 模板文件默认由4个页签组成：以采购订单为例，文件的4个页签按顺序分别是 Template、EntryFilters、DataSource、Instructions，分别对应模板、单据体过滤条件、数据源、使用说明。", "00222215030033321"),
                "",
                ResManager.LoadKDString("1、Template——模板页签", "00222215030033322"),
                ResManager.LoadKDString("用户只需对模板页签（即第一个页签）进行编辑打印模板，字段关键字请参考 DataSource 页签。", "00222215030033017"),
                ResManager.LoadKDString("注意事项：不允许修改和调整此页签名及放置位置，否则程序将无法正确解析模板文件！", "00222215030033018"),
                ResManager.LoadKDString("2、EntryFilters——单据体过滤条件页签", "00222215030033019"),
                ResManager.LoadKDString("支持表体按过滤条件设置进行打印，详情请参考 EntryFilters 页签说明。", "00222215030033020"),
                ResManager.LoadKDString("3、DataSource——数据源页签", "00222215030033021"),
                ResManager.LoadKDString("罗列了单据上所有字段对应的关键字，其格式为 ${实体标识.字段标识}。", "00222215030033022"),
                ResManager.LoadKDString("4、Instructions——使用说明页签", "00222215030033023"),
                ResManager.LoadKDString("用于展示 Excel 模板打印的使用说明。", "00222215030033024")));
            // This heading is added directly rather than through JoinString, so unlike its
            // neighbours it has no leading or trailing line break.
            instruction.Add(ResManager.LoadKDString("下面是 Excel 模板样式设计说明（以采购订单为例）：", "00222215030033025"));
            // Each topic follows the same sequence of arguments: title, use case, setup method, an
            // optional example lead-in, then example lines. JoinString puts each argument on its
            // own line in that order.
            instruction.Add(JoinString(ResManager.LoadKDString("1、基础资料属性的打印", "00222215030033026"), ResManager.LoadKDString("应用场景：需打印订单物料的助记码、规格型号", "00222215030033027"), ResManager.LoadKDString("模板设置方法：在基础资料物料编号关键字的字段标识后面以“.”为分隔符，追加属性关键字即可", "00222215030033028"), exampleLiteral,
                ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId.FMnemonicCode}——打印物料助记码", "00222215030033030"), ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId.FImageFileServer}——打印物料图片", "00222215030033031")));
            instruction.Add(JoinString(ResManager.LoadKDString("2、显示字段多语言的打印", "00222215030033032"), ResManager.LoadKDString("应用场景：在简体环境下，采购订单上的供应商打印显示为英文供应商名称", "00222215030033033"), ResManager.LoadKDString("模板设置方法：在字段关键字后加上语言标识即可", "00222215030033034"), ResManager.LoadKDString("语言说明：", "00222215030033035"),
                ResManager.LoadKDString("${关键字.CN}——中文", "00222215030033036"), ResManager.LoadKDString("${关键字.US}——英文", "00222215030033037"), ResManager.LoadKDString("${关键字.HK}——繁体", "00222215030033038"), ResManager.LoadKDString("举例：${FBillHead.FSupplierId.US}—简体环境下显示英文供应商名称", "00222215030033039")));
            // Every example keyword keeps its ${...} form and its || suffixes, such as BarCode_
            // and AdvBarCode_, inside the localized string, so a translation must leave these
            // tokens unchanged.
            instruction.Add(JoinString(ResManager.LoadKDString("3、条码打印", "00222215030033040"), ResManager.LoadKDString("应用场景：需要将采购订单的物料编码以条码样式打印出来，以便快速扫描入单", "00222215030033041"), ResManager.LoadKDString("模板设置方法：", "00222215030033042"),
                ResManager.LoadKDString("打印普通条形码格式：${关键字||BarCode_条码编码}，支持的编码类型参考套打的普通条形码", "00222215030033043"), ResManager.LoadKDString("打印高级条形码格式：${关键字||AdvBarCode_条码编码}，支持的编码类型参考套打的高级条形码", "00222215030033044"), exampleLiteral,
                ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId||BarCode_Code 128}——将物料代码打印为Code 128条码样式", "00222215030033045"), ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId||AdvBarCode_DataMatrix}——将物料代码打印为DataMatrix条码样式", "00222215030033046")));
            instruction.Add(JoinString(ResManager.LoadKDString("4、多字段合并生成条码打印", "00222215030033047"), ResManager.LoadKDString("应用场景：将物料代码和采购数量在同一个单元格合并到一起生成条码打印", "00222215030033048"), ResManager.LoadKDString("模板设置方法：只需将多个关键字合并到一个单元格加上||BarCode_编码 或 ||AdvBarCode_编码即可", "00222215030033049"), ResManager.LoadKDString("举例：${FPOORDERENTRY.FMaterialId}${FPOORDERENTRY.FQty}||BarCode_Code 128——将物料编码和采购数量合并一起生成条码打印", "00222215030033050")));
            // The sample template lines "${Group_Begin}", the grouped keyword row and
            // "${Group_End}" are raw literals, not LoadKDString calls. They read the same in every
            // language, while the surrounding prose is localized.
            instruction.Add(JoinString(ResManager.LoadKDString("5、单据体分组打印", "00222215030033051"), ResManager.LoadKDString("应用场景：对采购订单物料代码分组后打印，相同的为一组显示出来", "00222215030033052"), ResManager.LoadKDString("模板设置方法：", "00222215030033042"),
                ResManager.LoadKDString("在单据体字段关键字行上一行添加分组标识 ${Group_Begin} 代表分组开始，单据体字段关键字下一行添加 ${Group_End} 代表分组结束。同时，在单据体需要分组的字段关键字上加||Group，可对多个字段设置分组。", "00222215030033053"), exampleLiteral,
                ResManager.LoadKDString("物料代码  物料名称", "00222215030033054"), "${Group_Begin}", "${FPOORDERENTRY.FMaterialId.FNumber||Group}  ${FPOORDERENTRY.FMaterialId.FName||Group}", "${Group_End}", ResManager.LoadKDString("——表示对物料编码和物料名称分组打印", "00222215030033055")));
            instruction.Add(JoinString(ResManager.LoadKDString("6、分组打印合并分组字段", "00222215030033056"), ResManager.LoadKDString("应用场景：单据体有多个物料，按物料名称分组后，相同的物料名称只显示一个", "00222215030033057"), ResManager.LoadKDString("模板设置方法：", "00222215030033042"), ResManager.LoadKDString("按单据体分组打印设置后，在对应的分组字段关键字后面加上||Merge，即可将分组后的多行数据合并", "00222215030033058"), ResManager.LoadKDString("举例：${FPOORDERENTRY.FMaterialId.FName||Group||Merge}", "00222215030033059")));
            instruction.Add(JoinString(ResManager.LoadKDString("7、单据体统计打印", "00222215030033060"), ResManager.LoadKDString("应用场景：对采购订单物料数量求和汇总打印", "00222215030033061"), ResManager.LoadKDString("模板设置方法：利用Excel内置函数来实现", "00222215030033062"), ResManager.LoadKDString("假设数量字段所在列是K19，则在K21单元格设置求和公式=SUM(K19:K20)即可，同理求平均值用=AVERAGE(K19:K20)等", "00222215030033063"), ResManager.LoadKDString("举例：如上", "00222215030033064")));
            instruction.Add(JoinString(ResManager.LoadKDString("8、页眉页脚使用字段关键字打印", "00222215030033065"), ResManager.LoadKDString("应用场景：设置采购订单打印时，显示当前第几页，共几页", "00222215030033066"), ResManager.LoadKDString("模板设置方法：利用Excel自带的页眉页脚功能", "00222215030033067"), ResManager.LoadKDString("点菜单-插入-页眉/页脚，分别设置页眉、页脚", "00222215030033068")));
            instruction.Add(JoinString(ResManager.LoadKDString("9、多字段合并打印", "00222215030033069"), ResManager.LoadKDString("应用场景：需要将物料名称和助记码放在同一个单元格中打印显示", "00222215030033070"), ResManager.LoadKDString("模板设置方法：只需将物料名称和助记码关键字放到同一个单元格中即可", "00222215030033071"), ResManager.LoadKDString("举例：${FPOORDERENTRY.FModel}${FPOORDERENTRY.FMaterialId.FMnemonicCode}——将物料名称和助记码放到同一个单元格中", "00222215030033072"), ResManager.LoadKDString("说明：也允许1个字段关键字在1个单元格内设置多次。", "00222215030033073")));
            // The last example line is a raw literal that shows two entity keywords on one row.
            // Only the column-header line before it is localized.
            instruction.Add(JoinString(ResManager.LoadKDString("10、父子单据体嵌套打印", "00222215030033074"), ResManager.LoadKDString("应用场景：比如采购订单的明细信息和交货安排放到同一个表格中打印，一条明细信息分录数据对应多条交货安排分录数据", "00222215030033075"), ResManager.LoadKDString("模板设置方法：将两个单据体要打印的关键字放在同一行即可", "00222215030033076"), exampleLiteral,
                ResManager.LoadKDString("         物料名称                            交货日期", "00222215030033077"), "    A11  ${FPOORDERENTRY.FMaterialName} B11 ${FENTRYDELIVERYPLAN.FDeliveryDate_Plan}")); ;
            instruction.Add(JoinString(ResManager.LoadKDString("11、父子单据体嵌套打印，取消合并单元格", "00222215030033078"), ResManager.LoadKDString("应用场景：父子单据体嵌套打印，如果父单据体的分录数据超过1行，默认会将父单据体的分录数据合并成一行，希望原样打印，子单据体有多少行，父单据体就打印多少次", "00222215030033079"), ResManager.LoadKDString("模板设置方法：在父单据体关键字后面添加||NotMerge", "00222215030033080"), ResManager.LoadKDString("举例：${FPOORDERENTRY.FMaterialName||NotMerge}", "00222215030033081")));
            // The \t escapes in these localized strings put a tab between the label and its
            // keyword in the joined text.
            instruction.Add(JoinString(ResManager.LoadKDString("12、行列转换，单据体分录数据按列打印", "00222215030033082"), ResManager.LoadKDString("应用场景：每一行单据体分录数据，打印成一列", "00222215030033083"), ResManager.LoadKDString("模板设置方法：在单据体关键字后面添加||Transpose", "00222215030033084"), exampleLiteral,
                ResManager.LoadKDString("物料编码\t    ${FPOORDERENTRY.FMaterialId||Transpose}", "00222215030033085"), ResManager.LoadKDString("物料名称\t    ${FPOORDERENTRY.FMaterialName||Transpose}", "00222215030033086"), ResManager.LoadKDString("单价\t        ${FPOORDERENTRY.FPrice||Transpose}", "00222215030033087"), ResManager.LoadKDString("金额\t        ${FPOORDERENTRY.FEntryAmount||Transpose}", "00222215030033088")));
            // Empty-string arguments separate the parameter description from each of the three
            // paging examples. The example keyword lines are raw literals, and only their
            // explanations are localized.
            instruction.Add(JoinString(ResManager.LoadKDString("13、设置分页打印，即每个单据体打印固定行数", "00222215030033089"),
                ResManager.LoadKDString("分页打印参数：", "00222215030033090"),
                ResManager.LoadKDString("${Paging||以下参数1||以下参数2||...}   ", "00222215030033091"),
                ResManager.LoadKDString("1、单据体每页打印行数：", "00222215030033092"),
                ResManager.LoadKDString("EachPage_行数", "00222215030033093"),
                ResManager.LoadKDString("2、不足行数是否填充空白行", "00222215030033094"),
                ResManager.LoadKDString("FillEmptyRow_True / False    True:填充空白行    False:不填充空白行     默认为填充", "00222215030033095"),
                ResManager.LoadKDString("3、每页之间间隔", "00222215030033096"),
                ResManager.LoadKDString("Divider_EmptyRow_行数：每页之间设置N行空白行", "00222215030033097"),
                ResManager.LoadKDString("Divider_RowBreak：每页之间分页打印", "00222215030033098"),
                "",
                ResManager.LoadKDString("启用分页打印示例：", "00222215030033099"),
                "1、${Paging}",
                ResManager.LoadKDString("解析：设置分页打印，没有设置参数，默认每页打印5行，默认最后一页行数不足自动填充空白行，默认每页之间不设置间隔", "00222215030033100"),
                "",
                "2、${Paging||EachPage_3||FillEmptyRow_True||Divider_RowBreak}",
                ResManager.LoadKDString("解析：设置分页打印，每页打印3行，最后一页不满3行则填充空白行至3行，每页之间设置分页符", "00222215030033101"),
                "",
                "3、${Paging||EachPage_3||FillEmptyRow_False||Divider_EmptyRow_3}",
                ResManager.LoadKDString("解析：设置分页打印，每页打印3行，最后一页不满3行不填充空白行，每页之间设置3行空白行", "00222215030033102"),
                ResManager.LoadKDString("说明：请将分页打印标识放到设计模板的最后一行，切勿在分页打印标识所在的行设置其他数据。", "00222215030033103")));
            // Parts of this entry are built locally instead of fetched as whole strings. The
            // example lines join exampleLiteral to an untranslated sample and its output. The
            // third item uses string.Format to insert two localized pieces around the literal
            // formula, and the escaped quotes yield =SUM(A5:A6) & "||SpNum_…". Each style line
            // formats a localized style name with its number, for example "2、<name>  :  2".
            instruction.Add(JoinString(ResManager.LoadKDString("14、数字特殊样式参数", "00222215030036795"),
                ResManager.LoadKDString("该参数可以将数字转换成特殊样式的字符串。", "00222215030036796"),
                ResManager.LoadKDString("1、固定数字转换：数字||SpNum_样式类型", "00222215030036797"),
                exampleLiteral + " 1234.56||SpNum_2 → 壹仟贰佰叁拾肆点伍陆",
                "",
                ResManager.LoadKDString("2、关键字数字转换：${关键字||SpNum_样式类型}", "00222215030036799"),
                exampleLiteral + " ${FPOORDERENTRY.FAllAmount||SpNum_4} → 壹仟贰佰叁拾肆元伍角陆分",
                "",
                string.Format("3、{0}：=SUM(A5:A6) & \"||{1}\"", ResManager.LoadKDString("求和公式SUM值转换", "00222215030037024"), ResManager.LoadKDString("SpNum_样式类型", "00222215030037025")),
                exampleLiteral + " =SUM(A5:A6) & \"||SpNum_4\" → 壹仟贰佰叁拾肆元伍角陆分",
                "",
                ResManager.LoadKDString("样式类型列表：", "00222215030036800"),
                string.Format("1、{0}  :  1", ResManager.LoadKDString("中文小写数字", "002024030006577")),
                string.Format("2、{0}  :  2", ResManager.LoadKDString("中文大写数字", "002024030006580")),
                string.Format("3、{0}  :  3", ResManager.LoadKDString("中文美元样式", "002024030006583")),
                string.Format("4、{0}  :  4", ResManager.LoadKDString("中文人民币样式", "002024030006586")),
                string.Format("5、{0}  :  5", ResManager.LoadKDString("中文人民币带整样式", "002024030028447")),
                string.Format("6、{0}  :  6", ResManager.LoadKDString("中文人民币带整样式(圆)", "002024000002502")),
                string.Format("7、{0}  :  7", ResManager.LoadKDString("英文数字", "002024030027648")),
                string.Format("8、{0}  :  8", ResManager.LoadKDString("英文美元大写样式（美分）", "002024030032643")),
                string.Format("9、{0}  :  9", ResManager.LoadKDString("英文人民币样式", "002024030027650")),
                string.Format("10、{0}  :  10", ResManager.LoadKDString("英文大写样式（美分）", "002024030032644")),
                string.Format("11、{0}  :  11", ResManager.LoadKDString("英文大写样式（美分2）", "002024030032645")),
                string.Format("12、{0}  :  12", ResManager.LoadKDString("英文大写样式（元）", "002024030032646")),
                string.Format("13、{0}  :  13", ResManager.LoadKDString("英文大写样式（美点）", "002024030032647")),
                string.Format("14、{0}  :  14", ResManager.LoadKDString("英文大写样式（分数）", "002024030032648")),
                string.Format("15、{0}  :  15", ResManager.LoadKDString("欧洲大陆派小数样式", "002024000004835"))
                ));
            // Uses the same title, use case, setup and example layout as the earlier topics. All
            // four lines are localized.
            instruction.Add(JoinString(ResManager.LoadKDString("15、合并单据体字段值连续相同的单元格", "00222215000019671"),
               ResManager.LoadKDString("应用场景：假设采购订单明细信息有5行，每一行都是不同的物料，但第2行和第3行，第4行和第5行的采购单位是一样的，打印时想将连续相同的采购单位合并成一个", "00222215000019672"),
               ResManager.LoadKDString("模板设置方法：在单据体字段关键字后面加上||MergeSame", "00222215000019673"),
               ResManager.LoadKDString("举例：${FPOORDERENTRY.FUnitId||MergeSame}", "00222215000019674")));
            // The three example lines combine FillCell with a barcode keyword, with a
            // merged-keyword barcode and with an image field.
            instruction.Add(JoinString(ResManager.LoadKDString("16、图片填充单元格参数", "00222215000020195"),
               ResManager.LoadKDString("图片字段生成的图片与条码参数生成的图片默认是根据单元格大小等比例缩放的，如果不想等比例缩放而是填充整个单元格，可以设置图片填充单元格参数", "00222215000020196"),
               ResManager.LoadKDString("模板设置方法：在字段关键字后面加上||FillCell", "00222215000020197"), exampleLiteral,
               ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId||BarCode_Code 128||FillCell}——将物料代码打印为Code 128条码样式，条码图片填充整个单元格", "00222215000020198"),
               ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId}${FPOORDERENTRY.FQty}||BarCode_Code 128||FillCell——将物料编码和采购数量合并一起生成条码，条码图片填充整个单元格", "00222215000020199"),
               ResManager.LoadKDString("${FPOORDERENTRY.FMaterialId.FImage1||FillCell}——打印物料图片，物料图片填充整个单元格", "00222215030040356")));
            // The example lines show the default separator, a custom separator and the Enter and
            // Space separator names that can follow JoinWhenMerge_.
            instruction.Add(JoinString(ResManager.LoadKDString("17、单据头数据合并参数", "00222215000020201"),
              ResManager.LoadKDString("合并打印时，只会保留一张单据的单据头数据，如果想打印某个单据头字段的所有单据的数据，可以使用单据头数据合并参数", "00222215000020205"),
              ResManager.LoadKDString("模板设置方法：在字段关键字后面加上||JoinWhenMerge", "00222215000020206"), exampleLiteral,
              ResManager.LoadKDString("合并打印3张采购订单，单据编号分别为CGDD001、CGDD002、CGDD003", "00222215000020207"),
              ResManager.LoadKDString("${FBillHead.FBillNo||JoinWhenMerge}——合并打印时，将所有单据编号合并打印，默认分隔符为“,”，打印效果CGDD003,CGDD002,CGDD001", "00222215000020208"),
              ResManager.LoadKDString("${FBillHead.FBillNo||JoinWhenMerge_、}——合并打印时，将所有单据编号合并打印，分隔符设置为“、”，打印效果CGDD003、CGDD002、CGDD001", "00222215000020209"),
              ResManager.LoadKDString("${FBillHead.FBillNo||JoinWhenMerge_Enter}——合并打印时，将所有单据编号合并打印，分隔符设置为回车换行符", "00222215000020210"),
              ResManager.LoadKDString("${FBillHead.FBillNo||JoinWhenMerge_Space}——合并打印时，将所有单据编号合并打印，分隔符设置为空格符", "00222215000020211")));
            // Only the first three lines are localized. The template sketch and the print-effect
            // table after them are raw literals, so their column alignment depends on the spaces
            // inside each literal.
            instruction.Add(JoinString(ResManager.LoadKDString("18、模板复制区域设置", "00222215000029300"),
              ResManager.LoadKDString("默认情况下模板复制区域为全模板,若实现单据体字段关键字行中添加单据头字段且该单据头字段的数据为实际单据真实数据，可以使用模板复制区域设置搭配运行时套打设置勾选“每张单据之间间隔行数”实现", "00222215000029299"),
              ResManager.LoadKDString("模板设置方法：在单据体字段关键字行上一行添加分组标识 ${Copy_Begin} 代表区域开始，单据体字段关键字下一行添加 ${Copy_End} 代表区域结束", "00222215030049166"), exampleLiteral,
              "-------模板设置-------",
              "采购订单",
              "单据编号              物料编码                             物料名称",
              "${Copy_Begin}",
              "${FBillHead.FBillNo} ${FPOORDERENTRY.FMaterialId.FNumber} ${FPOORDERENTRY.FMaterialId.FName} ",
              "${Copy_End}",
              "-------打印效果-------",
              "采购订单",
              "单据编号              物料编码                             物料名称",
              "CGDD001               WL1                                 物料1",
              "CGDD001               WL2                                 物料2",
              "CGDD002               WL1                                 物料1",
              "CGDD003               WL3                                 物料3"
              ));
            // The list is returned without copying, so changes the caller makes do not affect
            // later calls, each of which builds its own list.
            return instruction;
        }

        /// <summary>
        /// Joins the given strings with "\r\n" whatever the platform's newline is. With no
        /// arguments it returns an empty string.
        /// </summary>
        public static string MergeStringWithLineBreak(params string[] s)
        {
            // string.Join treats a null element as an empty string, so a null line becomes a blank
            // line. A null array throws ArgumentNullException.
            return string.Join("\r\n", s);
        }

        /// <summary>
        /// Turns its arguments into one block that starts and ends with a line break, so that
        /// consecutive entries are visually separated when displayed.
        /// </summary>
        private static string JoinString(params string[] s)
        {
            // The params argument is an array and cannot grow, so it is copied into a List, which
            // allows insertion at the front and appending at the end.
            List<string> list = s.ToList();
            // The empty first element makes the result begin with "\r\n". For example,
            // JoinString("A", "B") builds ["", "A", "B", ""].
            list.Insert(0, "");
            list.Add("");
            // Continuing the example, the result is "\r\nA\r\nB\r\n". With no arguments the list
            // is ["", ""] and the result is a single "\r\n".
            return MergeStringWithLineBreak(list.ToArray());
        }
    }
}
