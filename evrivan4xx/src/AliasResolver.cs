using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Maps a lower-cased file extension, without its dots, to a mapped value. Any extension not in the
/// table maps to the default value.
/// </summary>
internal sealed class AliasResolver
{
    private static readonly string defaultValue;
    private static readonly object syncRoot;
    private static Dictionary<string, string> map;
    private static string[] values;

    /// <summary>
    /// determine the mapped value for the specified file extension
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string Resolve(string path)
    {
        var extension = PathUtils.GetFileExtension(path);
        if (!string.IsNullOrEmpty(extension))
        {
            // The extension is lower-cased and leading and trailing dots are trimmed, so ".TXT"
            // and "txt" look up the same key.
            var lowerCase = extension.ToLower();
            extension = lowerCase.Trim(new char[]
            {
                '.'
            });
        }

        // The lookup is ordinal and case-sensitive, which is why the key was lower-cased above. A
        // null extension would make ContainsKey throw.
        if (Map.ContainsKey(extension))
        {
            return Map[extension];
        }

        return defaultValue;
    }

    /// <summary>
    /// The table is built lazily under the lock, so only one thread creates it. Each access takes
    /// the lock, and after the first build the same instance is returned.
    /// </summary>
    private static Dictionary<string, string> Map
    {
        get
        {
            var lockObject = syncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                if (map == null)
                {
                    // The keys must stay distinct. The collection initializer calls Add, which
                    // throws on a duplicate key, and that exception would surface from every
                    // caller on each access.
                    map = new Dictionary<string, string>
                    {
                        { StringTable.bi(12982), StringTable.bi(12993) },
                        { StringTable.bi(13021), StringTable.bi(13009) },
                        { StringTable.bi(12808), StringTable.bi(12993) },
                        { StringTable.bi(12813), StringTable.bi(13009) },
                        { StringTable.bi(12831), StringTable.bi(12847) },
                        { StringTable.bi(12861), StringTable.bi(12854) },
                        { StringTable.bi(12680), StringTable.bi(12762) },
                        { StringTable.bi(12772), StringTable.bi(12556) },
                        { StringTable.bi(11723), StringTable.bi(11715) },
                        { StringTable.bi(11623), StringTable.bi(12854) },
                        { StringTable.bi(11643), StringTable.bi(12854) },
                        { StringTable.bi(11634), StringTable.bi(11639) },
                        { StringTable.bi(8786), StringTable.bi(8805) },
                        { StringTable.bi(8816), StringTable.bi(8805) },
                        { StringTable.bi(8821), StringTable.bi(8805) },
                        { StringTable.bi(8586), StringTable.bi(8582) },
                        { StringTable.bi(8660), StringTable.bi(8681) },
                        { StringTable.bi(8575), StringTable.bi(8681) },
                        { StringTable.bi(6359), StringTable.bi(6379) },
                        { StringTable.bi(6394), StringTable.bi(8681) },
                        { StringTable.bi(6399), StringTable.bi(8681) },
                        { StringTable.bi(6388), StringTable.bi(8681) },
                        { StringTable.bi(6153), StringTable.bi(6379) },
                        { StringTable.bi(6157), StringTable.bi(6144) },
                        { StringTable.bi(6172), StringTable.bi(6160) },
                        { StringTable.bi(6186), StringTable.bi(6190) },
                        { StringTable.bi(6200), StringTable.bi(6206) },
                        { StringTable.bi(6016), StringTable.bi(6075) },
                        { StringTable.bi(6121), StringTable.bi(5675) },
                        { StringTable.bi(5704), StringTable.bi(5060) },
                        { StringTable.bi(5106), StringTable.bi(4873) },
                        { StringTable.bi(4941), StringTable.bi(4929) },
                        { StringTable.bi(4975), StringTable.bi(4962) },
                        { StringTable.bi(4989), StringTable.bi(4977) },
                        { StringTable.bi(4764), StringTable.bi(8681) },
                        { StringTable.bi(4755), StringTable.bi(4779) },
                        { StringTable.bi(4797), StringTable.bi(4785) },
                        { StringTable.bi(4806), StringTable.bi(4977) },
                        { StringTable.bi(4826), StringTable.bi(4962) },
                        { StringTable.bi(4829), StringTable.bi(4962) },
                        { StringTable.bi(4820), StringTable.bi(4840) },
                        { StringTable.bi(4833), StringTable.bi(4837) },
                        { StringTable.bi(4628), StringTable.bi(8681) },
                        { StringTable.bi(4655), StringTable.bi(4977) },
                        { StringTable.bi(4643), StringTable.bi(6190) },
                        { StringTable.bi(4647), StringTable.bi(4667) },
                        { StringTable.bi(4694), StringTable.bi(4543) },
                        { StringTable.bi(4546), StringTable.bi(4601) },
                        { StringTable.bi(4394), StringTable.bi(4399) },
                        { StringTable.bi(4455), StringTable.bi(4543) },
                        { StringTable.bi(4475), StringTable.bi(4464) },
                        { StringTable.bi(4257), StringTable.bi(4262) },
                        { StringTable.bi(4350), StringTable.bi(4338) },
                        { StringTable.bi(4102), StringTable.bi(11715) },
                        { StringTable.bi(4112), StringTable.bi(11639) },
                        { StringTable.bi(4116), StringTable.bi(4667) },
                        { StringTable.bi(4136), StringTable.bi(4140) },
                        { StringTable.bi(4144), StringTable.bi(4148) },
                        { StringTable.bi(4185), StringTable.bi(3963) },
                        { StringTable.bi(3957), StringTable.bi(3723) },
                        { StringTable.bi(3739), StringTable.bi(3743) },
                        { StringTable.bi(3772), StringTable.bi(3760) },
                        { StringTable.bi(3801), StringTable.bi(3795) },
                        { StringTable.bi(3813), StringTable.bi(3833) },
                        { StringTable.bi(3594), StringTable.bi(3598) },
                        { StringTable.bi(3608), StringTable.bi(3598) },
                        { StringTable.bi(3613), StringTable.bi(8681) },
                        { StringTable.bi(3601), StringTable.bi(8681) },
                        { StringTable.bi(3605), StringTable.bi(3227) },
                        { StringTable.bi(3236), StringTable.bi(8681) },
                        { StringTable.bi(3279), StringTable.bi(8681) },
                        { StringTable.bi(3312), StringTable.bi(3227) },
                        { StringTable.bi(3110), StringTable.bi(3227) },
                        { StringTable.bi(3130), StringTable.bi(8681) },
                        { StringTable.bi(3134), StringTable.bi(3227) },
                        { StringTable.bi(3122), StringTable.bi(3227) },
                        { StringTable.bi(3126), StringTable.bi(3227) },
                        { StringTable.bi(3153), StringTable.bi(8681) },
                        { StringTable.bi(2008), StringTable.bi(8681) },
                        { StringTable.bi(2012), StringTable.bi(3227) },
                        { StringTable.bi(2000), StringTable.bi(2004) },
                        { StringTable.bi(2017), StringTable.bi(2021) },
                        { StringTable.bi(2035), StringTable.bi(2039) },
                        { StringTable.bi(1808), StringTable.bi(1812) },
                        { StringTable.bi(1853), StringTable.bi(1842) },
                        { StringTable.bi(1884), StringTable.bi(1872) },
                        { StringTable.bi(1902), StringTable.bi(4962) },
                        { StringTable.bi(1890), StringTable.bi(1894) },
                        { StringTable.bi(1679), StringTable.bi(1668) },
                        { StringTable.bi(1710), StringTable.bi(1699) },
                        { StringTable.bi(1746), StringTable.bi(1751) },
                        { StringTable.bi(1777), StringTable.bi(1782) },
                        { StringTable.bi(1552), StringTable.bi(1557) },
                        { StringTable.bi(1568), StringTable.bi(1573) },
                        { StringTable.bi(1602), StringTable.bi(1557) },
                        { StringTable.bi(1606), StringTable.bi(1557) },
                        { StringTable.bi(1627), StringTable.bi(1557) },
                        { StringTable.bi(1631), StringTable.bi(1618) },
                        { StringTable.bi(1657), StringTable.bi(1662) },
                        { StringTable.bi(1423), StringTable.bi(1413) },
                        { StringTable.bi(1468), StringTable.bi(1463) },
                        { StringTable.bi(1495), StringTable.bi(4962) },
                        { StringTable.bi(1515), StringTable.bi(1526) },
                        { StringTable.bi(1323), StringTable.bi(1327) },
                        { StringTable.bi(1335), StringTable.bi(1327) },
                        { StringTable.bi(1358), StringTable.bi(1526) },
                        { StringTable.bi(1346), StringTable.bi(1350) },
                        { StringTable.bi(1379), StringTable.bi(933) },
                        { StringTable.bi(963), StringTable.bi(983) },
                        { StringTable.bi(456), StringTable.bi(460) },
                        { StringTable.bi(454), StringTable.bi(474) },
                        { StringTable.bi(468), StringTable.bi(488) },
                        { StringTable.bi(484), StringTable.bi(504) },
                        { StringTable.bi(500), StringTable.bi(267) },
                        { StringTable.bi(272), StringTable.bi(276) },
                        { StringTable.bi(316), StringTable.bi(8681) },
                        { StringTable.bi(307), StringTable.bi(311) },
                        { StringTable.bi(326), StringTable.bi(311) },
                        { StringTable.bi(348), StringTable.bi(336) },
                        { StringTable.bi(362), StringTable.bi(336) },
                        { StringTable.bi(367), StringTable.bi(1526) },
                        { StringTable.bi(355), StringTable.bi(359) },
                        { StringTable.bi(375), StringTable.bi(139) },
                        { StringTable.bi(134), StringTable.bi(1526) },
                        { StringTable.bi(155), StringTable.bi(139) },
                        { StringTable.bi(159), StringTable.bi(147) },
                        { StringTable.bi(173), StringTable.bi(147) },
                        { StringTable.bi(162), StringTable.bi(1526) },
                        { StringTable.bi(166), StringTable.bi(1526) },
                        { StringTable.bi(186), StringTable.bi(1526) },
                        { StringTable.bi(191), StringTable.bi(179) },
                        { StringTable.bi(211), StringTable.bi(1526) },
                        { StringTable.bi(215), StringTable.bi(1526) },
                        { StringTable.bi(236), StringTable.bi(1327) },
                        { StringTable.bi(224), StringTable.bi(228) },
                        { StringTable.bi(242), StringTable.bi(246) },
                        { StringTable.bi(34), StringTable.bi(38) },
                        { StringTable.bi(85), StringTable.bi(105) },
                        { StringTable.bi(65433), StringTable.bi(65437) },
                        { StringTable.bi(65484), StringTable.bi(65472) },
                        { StringTable.bi(65528), StringTable.bi(65532) },
                        { StringTable.bi(65313), StringTable.bi(65317) },
                        { StringTable.bi(65361), StringTable.bi(65365) },
                        { StringTable.bi(65181), StringTable.bi(65169) },
                        { StringTable.bi(65218), StringTable.bi(65222) },
                        { StringTable.bi(65251), StringTable.bi(65255) },
                        { StringTable.bi(65028), StringTable.bi(65048) },
                        { StringTable.bi(65072), StringTable.bi(65076) },
                        { StringTable.bi(65095), StringTable.bi(65115) },
                        { StringTable.bi(65120), StringTable.bi(65124) },
                        { StringTable.bi(64901), StringTable.bi(64921) },
                        { StringTable.bi(64928), StringTable.bi(64921) },
                        { StringTable.bi(64932), StringTable.bi(64952) },
                        { StringTable.bi(64984), StringTable.bi(64988) },
                        { StringTable.bi(65016), StringTable.bi(65022) },
                        { StringTable.bi(64772), StringTable.bi(64792) },
                        { StringTable.bi(64808), StringTable.bi(64815) },
                        { StringTable.bi(64844), StringTable.bi(64832) },
                        { StringTable.bi(64874), StringTable.bi(65115) },
                        { StringTable.bi(64878), StringTable.bi(64866) },
                        { StringTable.bi(64653), StringTable.bi(64641) },
                        { StringTable.bi(64669), StringTable.bi(64657) },
                        { StringTable.bi(64683), StringTable.bi(64687) },
                        { StringTable.bi(64717), StringTable.bi(64706) },
                        { StringTable.bi(64521), StringTable.bi(64526) },
                        { StringTable.bi(64580), StringTable.bi(64687) },
                        { StringTable.bi(64600), StringTable.bi(64605) },
                        { StringTable.bi(64385), StringTable.bi(64687) },
                        { StringTable.bi(64389), StringTable.bi(64410) },
                        { StringTable.bi(64450), StringTable.bi(64455) },
                        { StringTable.bi(64286), StringTable.bi(64687) },
                        { StringTable.bi(64274), StringTable.bi(64279) },
                        { StringTable.bi(64338), StringTable.bi(64343) },
                        { StringTable.bi(64161), StringTable.bi(64165) },
                        { StringTable.bi(64204), StringTable.bi(11639) },
                        { StringTable.bi(64207), StringTable.bi(64196) },
                        { StringTable.bi(64235), StringTable.bi(64687) },
                        { StringTable.bi(64239), StringTable.bi(4962) },
                        { StringTable.bi(64226), StringTable.bi(4962) },
                        { StringTable.bi(64230), StringTable.bi(64250) },
                        { StringTable.bi(64015), StringTable.bi(4962) },
                        { StringTable.bi(64002), StringTable.bi(4962) },
                        { StringTable.bi(64006), StringTable.bi(4962) },
                        { StringTable.bi(64026), StringTable.bi(8681) },
                        { StringTable.bi(64031), StringTable.bi(8681) },
                        { StringTable.bi(64020), StringTable.bi(336) },
                        { StringTable.bi(64040), StringTable.bi(64044) },
                        { StringTable.bi(64064), StringTable.bi(64068) },
                        { StringTable.bi(64082), StringTable.bi(4543) },
                        { StringTable.bi(64086), StringTable.bi(64106) },
                        { StringTable.bi(64121), StringTable.bi(8681) },
                        { StringTable.bi(64114), StringTable.bi(3598) },
                        { StringTable.bi(63880), StringTable.bi(63884) },
                        { StringTable.bi(63890), StringTable.bi(8681) },
                        { StringTable.bi(63914), StringTable.bi(8681) },
                        { StringTable.bi(63919), StringTable.bi(63908) },
                        { StringTable.bi(63976), StringTable.bi(63981) },
                        { StringTable.bi(63776), StringTable.bi(63780) },
                        { StringTable.bi(63821), StringTable.bi(4962) },
                        { StringTable.bi(63809), StringTable.bi(63835) },
                        { StringTable.bi(63844), StringTable.bi(6144) },
                        { StringTable.bi(63864), StringTable.bi(8681) },
                        { StringTable.bi(63856), StringTable.bi(65124) },
                        { StringTable.bi(63860), StringTable.bi(11715) },
                        { StringTable.bi(63643), StringTable.bi(63647) },
                        { StringTable.bi(63664), StringTable.bi(63668) },
                        { StringTable.bi(63722), StringTable.bi(63726) },
                        { StringTable.bi(63492), StringTable.bi(63512) },
                        { StringTable.bi(63523), StringTable.bi(63527) },
                        { StringTable.bi(63583), StringTable.bi(63571) },
                        { StringTable.bi(63585), StringTable.bi(63589) },
                        { StringTable.bi(63362), StringTable.bi(63366) },
                        { StringTable.bi(63395), StringTable.bi(63399) },
                        { StringTable.bi(63453), StringTable.bi(63441) },
                        { StringTable.bi(63472), StringTable.bi(63476) },
                        { StringTable.bi(63232), StringTable.bi(63237) },
                        { StringTable.bi(63268), StringTable.bi(63288) },
                        { StringTable.bi(63283), StringTable.bi(63288) },
                        { StringTable.bi(63304), StringTable.bi(63296) },
                        { StringTable.bi(63337), StringTable.bi(1327) },
                        { StringTable.bi(63340), StringTable.bi(1327) },
                        { StringTable.bi(63328), StringTable.bi(4962) },
                        { StringTable.bi(63332), StringTable.bi(4962) },
                        { StringTable.bi(63353), StringTable.bi(4962) },
                        { StringTable.bi(63356), StringTable.bi(63345) },
                        { StringTable.bi(63135), StringTable.bi(63148) },
                        { StringTable.bi(63170), StringTable.bi(4962) },
                        { StringTable.bi(63193), StringTable.bi(63197) },
                        { StringTable.bi(63210), StringTable.bi(63214) },
                        { StringTable.bi(62987), StringTable.bi(4962) },
                        { StringTable.bi(62991), StringTable.bi(4962) },
                        { StringTable.bi(62982), StringTable.bi(63002) },
                        { StringTable.bi(63015), StringTable.bi(63036) },
                        { StringTable.bi(63066), StringTable.bi(63070) },
                        { StringTable.bi(63090), StringTable.bi(8681) },
                        { StringTable.bi(62860), StringTable.bi(62848) },
                        { StringTable.bi(62867), StringTable.bi(8681) },
                        { StringTable.bi(62892), StringTable.bi(8681) },
                        { StringTable.bi(62904), StringTable.bi(4962) },
                        { StringTable.bi(62911), StringTable.bi(4962) },
                        { StringTable.bi(62901), StringTable.bi(11715) },
                        { StringTable.bi(62912), StringTable.bi(4962) },
                        { StringTable.bi(62919), StringTable.bi(11715) },
                        { StringTable.bi(62930), StringTable.bi(62935) },
                        { StringTable.bi(62973), StringTable.bi(62961) },
                        { StringTable.bi(62746), StringTable.bi(62751) },
                        { StringTable.bi(62752), StringTable.bi(62756) },
                        { StringTable.bi(62782), StringTable.bi(62756) },
                        { StringTable.bi(62771), StringTable.bi(62775) },
                        { StringTable.bi(62790), StringTable.bi(4543) },
                        { StringTable.bi(62810), StringTable.bi(62814) },
                        { StringTable.bi(62817), StringTable.bi(62841) },
                        { StringTable.bi(62593), StringTable.bi(4543) },
                        { StringTable.bi(62597), StringTable.bi(62617) },
                        { StringTable.bi(62625), StringTable.bi(62628) },
                        { StringTable.bi(62642), StringTable.bi(62646) },
                        { StringTable.bi(62661), StringTable.bi(62681) },
                        { StringTable.bi(62702), StringTable.bi(62690) },
                        { StringTable.bi(62705), StringTable.bi(62709) },
                        { StringTable.bi(62468), StringTable.bi(62488) },
                        { StringTable.bi(62509), StringTable.bi(62497) },
                        { StringTable.bi(62536), StringTable.bi(64106) },
                        { StringTable.bi(62540), StringTable.bi(8681) },
                        { StringTable.bi(62529), StringTable.bi(62533) },
                        { StringTable.bi(62573), StringTable.bi(62561) },
                        { StringTable.bi(62576), StringTable.bi(62581) },
                        { StringTable.bi(62362), StringTable.bi(62367) },
                        { StringTable.bi(62373), StringTable.bi(62393) },
                        { StringTable.bi(62407), StringTable.bi(8681) },
                        { StringTable.bi(62427), StringTable.bi(62416) },
                        { StringTable.bi(62459), StringTable.bi(62463) },
                        { StringTable.bi(62213), StringTable.bi(62463) },
                        { StringTable.bi(62235), StringTable.bi(63780) },
                        { StringTable.bi(62239), StringTable.bi(62228) },
                        { StringTable.bi(62275), StringTable.bi(63780) },
                        { StringTable.bi(62279), StringTable.bi(63780) },
                        { StringTable.bi(62299), StringTable.bi(63780) },
                        { StringTable.bi(62303), StringTable.bi(63780) },
                        { StringTable.bi(62291), StringTable.bi(63780) },
                        { StringTable.bi(62295), StringTable.bi(62316) },
                        { StringTable.bi(62098), StringTable.bi(62103) },
                        { StringTable.bi(62150), StringTable.bi(62171) },
                        { StringTable.bi(61981), StringTable.bi(63780) },
                        { StringTable.bi(61969), StringTable.bi(61974) },
                        { StringTable.bi(62040), StringTable.bi(62045) },
                        { StringTable.bi(61842), StringTable.bi(63780) },
                        { StringTable.bi(61846), StringTable.bi(11715) },
                        { StringTable.bi(61866), StringTable.bi(11715) },
                        { StringTable.bi(61857), StringTable.bi(8681) },
                        { StringTable.bi(61861), StringTable.bi(8681) },
                        { StringTable.bi(61881), StringTable.bi(11715) },
                        { StringTable.bi(61885), StringTable.bi(8681) },
                        { StringTable.bi(61874), StringTable.bi(8681) },
                        { StringTable.bi(61878), StringTable.bi(61898) },
                        { StringTable.bi(61905), StringTable.bi(61909) },
                        { StringTable.bi(61937), StringTable.bi(61943) },
                        { StringTable.bi(61725), StringTable.bi(61715) },
                        { StringTable.bi(61754), StringTable.bi(61758) },
                        { StringTable.bi(61788), StringTable.bi(61778) }
                    };
                }
            }
            finally
            {
                // The lock is released only if Enter actually took it, so an exception during
                // Enter does not lead to an unbalanced Exit.
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }

            return map;
        }
    }

    /// <summary>
    /// Gets all mapped values
    /// </summary>
    public static string[] Values
    {
        get
        {
            // This lazy copy is not locked. Two threads may each build an array, which is harmless
            // because both hold the same values. Callers share the returned array, so changing it
            // changes what all callers see.
            if (values == null)
            {
                values = new string[Map.Count];
                // The values are in the dictionary's enumeration order and may repeat, since many
                // extensions share the same value.
                Map.Values.CopyTo(values, 0);
            }

            return values;
        }
    }

    public AliasResolver()
    {
    }

    static AliasResolver()
    {
        defaultValue = StringTable.bi(61816);
        syncRoot = new object();
        values = null;
        map = null;
    }
}
