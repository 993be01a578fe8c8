/*
 * Holds a hot spring's sound, music, effect and ward settings and converts them to and from a
 * short pipe-separated string. Decoding accepts only that exact layout and values that pass Valid.
 * The same file also holds the seat count and seat-height helpers.
 */
using System;
using System.Globalization;

namespace DradaFen {
internal sealed class HotSpringSettings {
    internal int Sound=1,Music=1;
    internal float Volume=.4f,MusicVolume=.5f,Steam=.5f,Bubbles=.5f;
    internal bool Warded;
    internal HotSpringSettings Copy()=>(HotSpringSettings)MemberwiseClone();
    /// <summary>
    /// Sound must be a SoundNames index and Music between 0 and 6; every float must be a non-NaN
    /// value in 0 to 1.
    /// </summary>
    internal bool Valid=>Sound>=0 && Sound<=HotSpringAudio.SoundNames.Length-1 && Music>=0 && Music<=6 &&
        Unit(Volume) && Unit(MusicVolume) && Unit(Steam) && Unit(Bubbles);
    private static bool Unit(float n)=>!float.IsNaN(n)&&n>=0&&n<=1;
    private static string F(float n)=>n.ToString("R",CultureInfo.InvariantCulture);
    /// <summary>
    /// For example "1|1|1|0.4|0.5|0.5|0.5|0", where the leading "1" marks the format. "R" with the
    /// invariant culture keeps the floats exact across locales.
    /// </summary>
    internal string Encode()=>string.Join("|","1",Sound,Music,F(Volume),F(MusicVolume),F(Steam),F(Bubbles),Warded?1:0);
    internal static bool TryDecode(string raw,out HotSpringSettings s){
        // An empty string yields the defaults. On false, s may be partly filled and should not be
        // used.
        s=new HotSpringSettings();if(string.IsNullOrEmpty(raw))return true;
        if(raw.Length>128)return false;
        string[] p=raw.Split('|'); if(!(p.Length==8 && p[0]=="1"))return false;
        return int.TryParse(p[1],out s.Sound)&&int.TryParse(p[2],out s.Music) &&
            float.TryParse(p[3],NumberStyles.Float,CultureInfo.InvariantCulture,out s.Volume) &&
            float.TryParse(p[4],NumberStyles.Float,CultureInfo.InvariantCulture,out s.MusicVolume) &&
            float.TryParse(p[5],NumberStyles.Float,CultureInfo.InvariantCulture,out s.Steam) &&
            float.TryParse(p[6],NumberStyles.Float,CultureInfo.InvariantCulture,out s.Bubbles) && SetWard(s,p[7]) &&
            s.Valid;
    }
    private static bool SetWard(HotSpringSettings s,string value){
        if(value!="0"&&value!="1")return false;s.Warded=value=="1";return true;
    }
    // About one seat per metre of width (fewer for oval pools), between 4 and 24.
    internal static int SeatCount(float width,int shape)=>Math.Clamp((int)Math.Round(width*(shape==1?.8:1)),4,24);
    /// <summary>
    /// Finds t where the smoothstep t²(3−2t) equals the seat's height fraction, using 24 bisection
    /// steps. For depth 1, seat = 0.65 and target ≈ 0.359, so t ≈ 0.405 and the result ≈ 0.673.
    /// </summary>
    internal static float SeatContour(float depth){
        double seat=Math.Min(.45,depth*.4)+.25,l=0,r=1,target=Math.Clamp((depth-seat)/(depth-.025),0,1);
        for(int i=0;i<24;i++){double m=(l+r)*.5,cubic=m*m*(3-2*m);if(cubic<target)l=m;else r=m;}
        double t=(l+r)*.5;return (float)(.45+.55*t);
    }
}
}
