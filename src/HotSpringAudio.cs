/*
 * Plays hot spring audio for the local player: a 3D bubbling loop from the nearest audible pool,
 * pool music while standing inside a pool, and short editor previews. Update rescans HotSpring.All
 * every quarter second, then fades each source toward its target and swaps clips only once a
 * source is nearly silent. Clips come from Load, which extracts an embedded resource to the
 * BepInEx cache and reads it with UnityWebRequest. Bubbling loops are cached statically by id;
 * music clips are destroyed when replaced. While pool music plays, the MusicMan postfix mutes the
 * game's music source, and RestoreNative later puts back its mute flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace DradaFen {
internal sealed class HotSpringAudio : MonoBehaviour {
    /// <summary>
    /// The index is the sound id, so 0 means no bubbling; HotSpringSettings.Valid uses Length-1 as
    /// the highest id.
    /// </summary>
    internal static readonly string[] SoundNames = {
        "Off","Quiet bubbles","Mineral spring","Gentle simmer","Hidden grotto","Deep relaxation"};
    private static HotSpringAudio instance;
    /// <summary>
    /// Static so loaded loops outlive a single component; OnDestroy destroys and clears them. A
    /// failed load stores null under its id, so that id is not loaded again and readers check the
    /// clip.
    /// </summary>
    private static readonly Dictionary<int, AudioClip> loops = new();
    /// <summary>
    /// Ids whose load coroutine is running; it lets concurrent requests wait instead of loading
    /// twice.
    /// </summary>
    private readonly HashSet<int> loading = new();
    private AudioSource ambience,music,preview,mutedNative;
    private bool nativeWasMuted;
    /// <summary>
    /// Starting at -1 makes the first scan (want 0) register a change. musicRequest increments on
    /// every change so ChangeMusic can tell it has been superseded.
    /// </summary>
    private int wantedMusic = -1, currentMusic = -1, musicRequest;
    private float scan, previewUntil;
    private HotSpring audible, inside;
    /// <summary>
    /// A null graphics device means no audio output is wanted, so Awake creates no sources and
    /// Update returns early on the missing ambience source.
    /// </summary>
    private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    private void Awake(){
        instance=this;
        if(Headless)return;
        // Ambience is fully 3D (blend 1); music and preview are 2D (blend 0).
        ambience=Source("Bubbling hot spring",1,transform); music=Source("Hot spring music",0,transform); preview=Source("Hot spring sound preview",0,transform);
    }
    internal static AudioSource Source(string name,float spatial,Transform parent){
        GameObject go=new GameObject(name); go.transform.SetParent(parent,false);
        // Sources start at volume 0 so the first fade begins from silence.
        AudioSource s=go.AddComponent<AudioSource>(); s.playOnAwake=false; s.loop=true; s.spatialBlend=spatial; s.dopplerLevel=0; s.volume=0;
        s.rolloffMode=AudioRolloffMode.Linear; return s;
    }
    internal static void Preview(int id,float volume,float speed){
        if(!instance || Headless)return;
        instance.StartCoroutine(instance.PlayPreview(id,volume,speed));
    }
    private IEnumerator PlayPreview(int id,float volume,float speed){
        StopPreview();
        if(id<=0)yield break;
        // previewUntil doubles as a token: a newer preview or StopPreview changes it while the
        // clip loads, and the check below then abandons this one.
        float requested=previewUntil=Time.unscaledTime+10f;
        yield return EnsureLoop(id);
        if(previewUntil!=requested || !loops.TryGetValue(id,out AudioClip clip)||!clip)yield break;
        // Once playing, Update stops the preview after 8 seconds.
        preview.clip=clip; preview.volume=volume*Plugin.Volume.Value; preview.pitch=speed; preview.Play(); previewUntil=Time.unscaledTime+8f;
    }
    internal static void StopPreview(){
        if(instance){instance.previewUntil=0; if(instance.preview)instance.preview.Stop();}
    }
    private IEnumerator EnsureLoop(int id){
        if(id<=0 || loops.ContainsKey(id))yield break;
        // Another coroutine is already loading this id, so wait a frame at a time until it
        // finishes.
        if(!loading.Add(id)){while(loading.Contains(id))yield return null;yield break;}
        // For example, id 3 loads "spring_003.ogg".
        yield return Load("spring_"+id.ToString("000")+".ogg",AudioType.OGGVORBIS,false,clip=>loops[id]=clip);
        loading.Remove(id);
    }
    internal static IEnumerator Load(string name,AudioType type,bool streaming,Action<AudioClip> done){
        string path=Path.Combine(BepInEx.Paths.CachePath,"ArcaneNaturalWaters-0.5.0",name);
        try{
            // Extraction happens only when the cached file is missing. Writing to ".tmp" and then
            // moving means the final path never holds a partly written file, and the explicit
            // Dispose releases the handle before the move.
            if(!File.Exists(path)){
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var asset=typeof(Plugin).Assembly.GetManifestResourceStream("DradaFen.HotSprings."+name) ?? throw new FileNotFoundException(name);
                using var output=File.Create(path+".tmp"); asset.CopyTo(output); output.Dispose(); File.Move(path+".tmp",path);
            }
        }catch(Exception ex){Plugin.Log.LogError("Hot spring audio: "+ex.Message);done(null);yield break;}
        using var request=UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,type);
        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio=streaming;
        yield return request.SendWebRequest();
        if(request.result!=UnityWebRequest.Result.Success){Plugin.Log.LogError("Hot spring audio: "+request.error);done(null);}
        else {AudioClip clip=DownloadHandlerAudioClip.GetContent(request);clip.name=name;done(clip);}
    }
    private void Update(){
        if(Headless || !ambience)return;
        if(preview.isPlaying && Time.unscaledTime>=previewUntil)preview.Stop();
        // The scan is throttled to every 0.25 s of unscaled time.
        if(Time.unscaledTime>=scan){scan=Time.unscaledTime+.25f;audible=null;inside=null;
            float best=float.MaxValue,bestInside=float.MaxValue;Player p=Player.m_localPlayer;
            if(p && !p.IsDead())foreach(HotSpring s in HotSpring.All)if(s && s.Live && s.Garden!=null){
                float d=(s.transform.position-p.transform.position).sqrMagnitude;
                // Squared distances avoid a square root: a Range of 10 accepts d below 100, so the
                // pool is within 10 m.
                if(s.Settings.Sound>0 && s.Settings.Volume>0 && d<s.Garden.Range*s.Garden.Range && d<best){best=d;audible=s;}
                // The pool the player stands in is chosen separately and needs no sound setting.
                if(s.Contains(p.transform.position,0) && d<bestInside){bestInside=d;inside=s;}
            }
            if(audible && !loops.ContainsKey(audible.Settings.Sound) && !loading.Contains(audible.Settings.Sound))StartCoroutine(EnsureLoop(audible.Settings.Sound));
            int want=inside?inside.Settings.Music:0;if(want!=wantedMusic){wantedMusic=want;musicRequest++;}
        }
        AudioClip clip=null;if(audible)loops.TryGetValue(audible.Settings.Sound,out clip);bool same=ambience.clip==clip;
        // The target volume stays 0 until the wanted clip is loaded and already assigned. When the
        // clip differs, the source fades out at 0.5 per second (0.8 s from 0.4), is swapped once
        // nearly silent, and fades back in on later frames.
        float ambienceVolume=audible && clip && same ? audible.Settings.Volume*Plugin.Volume.Value : 0;
        ambience.volume=Mathf.MoveTowards(ambience.volume,ambienceVolume,Time.unscaledDeltaTime*.5f);
        if(ambience.volume<=.001f && !same){ambience.Stop();ambience.clip=clip;if(clip)ambience.Play();}
        if(audible){
            ambience.transform.position=audible.transform.position;
            // Full volume across half the pool width, falling off linearly to the audible range
            // and at least 1 m further.
            ambience.minDistance=audible.Garden.Width*.5f;
            ambience.maxDistance=Mathf.Max(ambience.minDistance+1,audible.Garden.Range);ambience.pitch=audible.Garden.Speed;
        }
        bool sameMusic=currentMusic==wantedMusic;
        float musicVolume=inside && sameMusic && music.clip ? inside.Settings.MusicVolume*MusicMan.m_masterMusicVolume : 0;
        music.volume=Mathf.MoveTowards(music.volume,musicVolume,Time.unscaledDeltaTime*.5f);
        // The old music is destroyed only after it has faded out. currentMusic is set before the
        // new clip loads, so the fade-in waits for music.clip.
        if(music.volume<=.001f && !sameMusic){
            music.Stop();
            if(music.clip)Destroy(music.clip);
            music.clip=null;currentMusic=wantedMusic;
            if(wantedMusic>0)StartCoroutine(ChangeMusic(wantedMusic,musicRequest));
        }
        // The game's music source is released whenever pool music is not playing.
        if(!music.isPlaying)RestoreNative();
    }
    private IEnumerator ChangeMusic(int id,int request){
        AudioClip clip=null;
        yield return Load("AW_HSMusic_"+id.ToString("000")+".mp3",AudioType.MPEG,true,result=>clip=result);
        // Drops the clip if the component is gone or a newer music change came in while it loaded.
        if(!this || request!=musicRequest || wantedMusic!=id){ if(clip)Destroy(clip); yield break; }
        music.clip=clip;if(clip)music.Play();
    }
    internal static void OverrideMusic(AudioSource source){
        if(!instance || !instance.music || !instance.music.isPlaying || !source)return;
        // The original mute flag is recorded only once per source, so repeated calls do not save
        // the forced mute.
        if(instance.mutedNative!=source){instance.RestoreNative();instance.mutedNative=source;instance.nativeWasMuted=source.mute;}
        // Routes pool music through the game's music mixer group.
        instance.music.outputAudioMixerGroup=source.outputAudioMixerGroup;
        source.mute=true;
    }
    private void RestoreNative(){if(mutedNative)mutedNative.mute=nativeWasMuted;mutedNative=null;}
    private void OnDisable(){RestoreNative();if(music)music.Stop();if(ambience)ambience.Stop();StopPreview();}
    private void OnDestroy(){
        RestoreNative(); if(music && music.clip)Destroy(music.clip);
        foreach(AudioClip clip in loops.Values)if(clip)Destroy(clip); loops.Clear();
        if(instance==this)instance=null;
    }
}

/// <summary>
/// Runs after every MusicMan.UpdateMusic call, so the mute is applied again on each update while
/// pool music plays.
/// </summary>
[HarmonyPatch(typeof(MusicMan),"UpdateMusic")]
internal static class HotSpringMusicOverride{
    private static void Postfix(AudioSource ___m_musicSource)=>HotSpringAudio.OverrideMusic(___m_musicSource);
}
}
