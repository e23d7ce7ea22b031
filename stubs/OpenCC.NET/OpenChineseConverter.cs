/*
 * Stand-in for OpenCC.NET (dictionary-based conversion between Simplified and Traditional Chinese),
 * which cannot be had here along with its dictionaries. It converts character by character through
 * one built-in table of the commonest differing characters, used both ways; the Hong Kong and
 * Taiwan conversions take the traditional text on through a few variant forms of their own. Words
 * whose character depends on the phrase take the commonest form.
 */
namespace OpenCC.NET;

public sealed class OpenChineseConverter
{
    /// <summary>
    /// Pairs of a simplified character and a traditional form of it. Simplified to traditional takes
    /// a character's first pair (some first pairs keep the character as it is), traditional to
    /// simplified every pair.
    /// </summary>
    private const string Pairs =
        """
        万萬与與丑醜专專业業丛叢东東丝絲丢丟两兩严嚴丧喪个個丰豐临臨为爲丽麗举舉么麼义義乌烏乐樂乔喬习習乡鄉书書买買乱亂争爭于於亏虧云雲亚亞产產亩畝亲親亿億仅僅从從仓倉
        仪儀们們价價众衆优優会會伞傘伟偉传傳伤傷伦倫伪僞体體余餘侠俠侣侶侥僥侦偵侧側侨僑俭儉债債倾傾偿償储儲儿兒兑兌党黨兰蘭关關兴興养養兽獸内內冈岡册冊写寫军軍农農冲衝
        冲沖决決况況冻凍净淨准準凉涼减減凤鳳凭憑凯凱击擊划劃刘劉则則刚剛创創删刪别別刹剎剂劑剑劍剧劇劝勸办辦务務动動励勵劲勁劳勞势勢区區医醫华華协協单單卖賣卢盧卫衛却卻
        厂廠厅廳历歷历曆压壓厌厭县縣参參双雙发發发髮变變叙敘叠疊只只只隻台台台臺台颱叶葉号號叹嘆吓嚇听聽启啓吴吳吗嗎员員响響团團园園围圍图圖圆圓圣聖场場坏壞块塊坚堅坛壇
        坟墳垄壟垒壘墙牆壮壯声聲壳殼处處备備复復复複头頭夸誇夹夾夺奪奋奮奖獎妆妝妇婦妈媽娱娛婴嬰孙孫学學宁寧宝寶实實宠寵审審宪憲宫宮宽寬宾賓对對寻尋导導寿壽将將尔爾尘塵
        尝嘗层層属屬岁歲岂豈岛島岭嶺峡峽币幣师師帅帥帘簾带帶帮幫干幹干乾广廣庄莊庆慶库庫应應庙廟废廢开開异異弃棄张張弹彈强強归歸当當当噹录錄彻徹径徑后後忆憶忧憂怀懷态態
        怜憐总總恋戀恳懇恶惡悦悅惊驚惧懼惨慘惭慚惯慣愤憤愿願懒懶戏戲战戰户戶扑撲执執扩擴扫掃扬揚扰擾抚撫抢搶护護报報担擔拟擬拥擁拦攔择擇挂掛挤擠挡擋挣掙挥揮损損捡撿换換
        据據掷擲揽攬搀攙摄攝摆擺摇搖撑撐敌敵数數斋齋斩斬断斷无無旧舊时時旷曠昼晝显顯晋晉晒曬晓曉晕暈暂暫术術机機杀殺杂雜权權条條来來杨楊极極构構枪槍枣棗柜櫃标標栏欄树樹
        样樣档檔桥橋梦夢检檢楼樓横橫欢歡欧歐歼殲毁毀毕畢气氣汉漢汇匯汇彙汤湯沟溝没沒泪淚泽澤洁潔浅淺测測济濟浑渾浓濃涂塗润潤涨漲涩澀渊淵渐漸温溫湾灣湿濕满滿滚滾滞滯滤濾
        滥濫潜潛灭滅灯燈灵靈灾災炉爐点點炼煉烂爛烟煙烦煩烧燒热熱焕煥爱愛爷爺牵牽犹猶狮獅独獨狭狹猎獵猪豬猫貓献獻环環现現电電画畫畅暢疗療疮瘡疯瘋痒癢痴癡盏盞盐鹽监監盖蓋
        盘盤睁睜确確碍礙码碼礼禮祸禍离離种種积積称稱稳穩穷窮窃竊窝窩竞競笔筆笼籠筑築签簽签籤简簡类類粮糧紧緊罗羅罚罰网網罢罷职職联聯聪聰肃肅肠腸肤膚肿腫胁脅胜勝脑腦脚腳
        脱脫脸臉脏髒脏臟腊臘舆輿舰艦艰艱艺藝节節芦蘆苏蘇苹蘋范範茧繭荐薦荡蕩荣榮药藥莱萊获獲获穫营營萧蕭萨薩蓝藍虑慮虚虛虫蟲虽雖蚁蟻蛮蠻补補装裝袭襲觉覺触觸誉譽赵趙赶趕
        趋趨跃躍践踐踪蹤边邊辽遼达達迁遷过過迈邁运運还還这這进進远遠违違连連迟遲适適选選递遞逊遜遗遺邓鄧邮郵邻鄰郑鄭酱醬释釋里裏鉴鑒队隊阳陽阴陰阵陣阶階际際陆陸陈陳险險
        随隨隐隱难難雾霧静靜飞飛麦麥黄黃齐齊龟龜国國几幾尽盡尽儘钟鐘钟鍾税稅系系系係系繫面面面麵表表表錶谷谷谷穀征征征徵斗鬥卷卷卷捲制制制製伙夥郁郁郁鬱周周周週游游游遊
        须須须鬚致致致緻折折折摺注注注註布布布佈占占占佔才才才纔舍舍舍捨御御御禦向向向嚮志志志誌困困困睏弥彌纤纖尸屍朴樸仆僕胡胡胡鬍蜡蠟沈沈沈瀋症症症癥凶凶凶兇辟辟辟闢
        松鬆咸鹹闲閒计計订訂认認讨討让讓训訓议議讯訊记記讲講许許论論设設访訪证證评評识識诉訴词詞译譯试試诗詩话話该該详詳语語误誤说說请請诸諸读讀课課谁誰调調谈談谢謝谓謂
        谱譜谋謀谜謎谦謙谨謹讽諷诊診诈詐诞誕询詢诚誠诺諾诱誘诵誦谊誼谅諒谎謊谐諧讶訝讼訟诀訣诡詭诫誡诬誣谍諜谣謠谤謗谴譴谬謬针針钉釘钓釣钞鈔钢鋼钥鑰钱錢钳鉗钻鑽铁鐵铃鈴
        铅鉛银銀铜銅铝鋁铸鑄铺鋪链鏈销銷锁鎖锅鍋错錯锡錫锦錦键鍵锻鍛镇鎮镜鏡钦欽钝鈍铭銘锋鋒锐銳锤錘锯鋸纠糾红紅约約级級纪紀纯純纲綱纳納纵縱纷紛纸紙纹紋纺紡线線练練组組
        细細织織终終绍紹经經结結绕繞绘繪给給络絡绝絕统統绣繡继繼绩績绪緒续續绳繩维維绵綿综綜绿綠缀綴编編缘緣缓緩缔締缝縫缠纏缩縮缴繳绑綁绒絨绞絞绸綢绅紳纽紐缆纜饥飢饭飯
        饮飲饱飽饰飾饲飼饶饒饼餅饺餃馆館馒饅饿餓馅餡贝貝负負贡貢财財责責贤賢败敗账賬货貨质質贩販贪貪贫貧购購贯貫贵貴贷貸费費贸貿贺賀贼賊资資赏賞赔賠赖賴赚賺赛賽赠贈赞贊
        赢贏赋賦赌賭贱賤贴貼车車轨軌转轉轮輪软軟轰轟轻輕载載较較辅輔辆輛辈輩输輸辑輯轿轎辉輝门門闪閃闭閉问問闯闖间間闷悶闹鬧闻聞阁閣阅閱阔闊阀閥页頁顶頂项項顺順顽頑顾顧
        顿頓颁頒颂頌预預领領频頻颗顆题題颜顏额額颠顛颈頸风風飘飄马馬驰馳驱驅驳駁驴驢驶駛驻駐驾駕验驗骂罵骄驕骑騎骗騙骚騷骤驟鸟鳥鸡雞鸣鳴鸭鴨鸽鴿鹅鵝鹰鷹鹤鶴鱼魚鲁魯鲜鮮
        鲸鯨渔漁见見观觀规規视視览覽龙龍长長帐帳齿齒韦韋纬緯
        """;

    /// <summary>Pairs of a form the table gives and the form Taiwan writes instead.</summary>
    private const string TaiwanPairs = "爲為裏裡衆眾僞偽啓啟";

    /// <summary>Pairs of a form the table gives and the form Hong Kong writes instead.</summary>
    private const string HongKongPairs = "爲為衆眾僞偽溫温戶户衛衞說説內内脫脱稅税線綫悅悦";

    private static readonly Dictionary<char, char> ToTraditional = new();
    private static readonly Dictionary<char, char> ToSimplified = new();
    private static readonly Dictionary<char, char> ToTaiwan = Variants(TaiwanPairs);
    private static readonly Dictionary<char, char> ToHongKong = Variants(HongKongPairs);

    static OpenChineseConverter()
    {
        var pairs = string.Concat(Pairs.Where(c => !char.IsWhiteSpace(c)));
        for (var index = 0; index < pairs.Length; index += 2)
        {
            ToTraditional.TryAdd(pairs[index], pairs[index + 1]);
            ToSimplified.TryAdd(pairs[index + 1], pairs[index]);
        }

        // A variant form turns back into the simplified character of the form it stands for.
        foreach (var (form, variant) in ToTaiwan.Concat(ToHongKong))
        {
            ToSimplified.TryAdd(variant, ToSimplified.GetValueOrDefault(form, form));
        }
    }

    /// <summary>Takes the folder the dictionaries would be read from; the table is built in.</summary>
    public OpenChineseConverter(string dictionaryDirectory)
    {
    }

    public string ToTraditionalFromSimplified(string text) => Convert(text, ToTraditional);

    public string ToSimplifiedFromTraditional(string text) => Convert(text, ToSimplified);

    public string ToHongKongFromSimplified(string text) => Convert(Convert(text, ToTraditional), ToHongKong);

    public string ToTaiwanFromSimplified(string text) => Convert(Convert(text, ToTraditional), ToTaiwan);

    private static Dictionary<char, char> Variants(string pairs)
    {
        var variants = new Dictionary<char, char>();
        for (var index = 0; index < pairs.Length; index += 2)
        {
            variants.Add(pairs[index], pairs[index + 1]);
        }
        return variants;
    }

    private static string Convert(string text, Dictionary<char, char> table) =>
        string.Concat(text.Select(c => table.GetValueOrDefault(c, c)));
}
