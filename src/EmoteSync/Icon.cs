/*
 * The mod's icon as pixel art: 16 strings of 16 characters each, one character per pixel, read row
 * by row by the code that draws it.
 */
namespace EmoteSync
{
    internal static class Icon
    {
        // The icon, as pixel art.
        public static readonly string[] Pixels =
        {
            "................", "................", "..KKKK....KKKK.." ,
            "PKHHHHKPPKddddKP", "PKPPPPKPPKPPPPKP", "PKPPPPKPPKPPPPKP",
            ".PKKKKP..PKKKKP.", ".PUUUUP..PSSSSP.", "..UUUU....SSSS..",
            "..UUUU....SSSS..", "..uuuu....vvvv..", "..u..u....v..v..",
            "..K..K....K..K..", "................", "................", "................",
        };
    }
}
