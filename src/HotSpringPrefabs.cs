/*
 * Registers one hammer piece for each pool shape, storing the shape index on its GardenPiece. Each
 * piece gets a control-stone visual, comfort 2 in the bathtub's comfort group, and a HotSpring
 * component. Any registration failure throws, so a piece is never skipped silently.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace DradaFen {
internal static class HotSpringPrefabs {
    internal static readonly string[] Shapes={"round","oval","kidney","wild"};
    internal static void Register(Sprite icon){
        for(int i=0;i<Shapes.Length;i++){
            GameObject root=DradaFen.Pools.GardenPrefabs.Root("piece_arcanewaters_hotspring_"+Shapes[i],"Arcane Hot Spring");
            // The rock visual is renamed so it can later be found as the pool's control stone.
            GameObject visual=DradaFen.Pools.GardenPrefabs.AddVisual(DradaFen.Pools.GardenPrefabs.Rock,root.transform.Find("garden_visual"),.65f,true);
            visual.name="control_stone";
            // The shape is the index into Shapes: 0 round, 1 oval, 2 kidney, 3 wild.
            root.AddComponent<DradaFen.Pools.GardenPiece>().Shape=i;
            Piece piece=root.GetComponent<Piece>();
            piece.m_icon=Plugin.BuildIcon(piece,icon);
            piece.m_comfort=2;
            Piece bathtub=PrefabManager.Instance.GetPrefab("piece_bathtub").GetComponent<Piece>();
            // Shares the bathtub's comfort group.
            piece.m_comfortGroup=bathtub.m_comfortGroup;
            piece.m_comfortObject=root;
            piece.m_noInWater=false;
            piece.m_craftingStation=null;
            piece.m_canBeRemoved=true;
            piece.m_name="Arcane Hot Spring - "+Shapes[i];
            root.AddComponent<HotSpring>();
            root.GetComponent<ZNetView>().m_distant=false;
            var config=new PieceConfig {Enabled=true,Name=piece.m_name,Description="A naturally heated, fuel-free pool with submerged white sitting stones. Use its control stone to adjust the pool, bubbling, music and ward.",PieceTable="Hammer",Category="Arcane Natural Waters"};
            // The third argument marks each material as recoverable.
            config.AddRequirement("Stone",30,true);config.AddRequirement("SurtlingCore",2,true);config.AddRequirement("Crystal",5,true);
            if(!PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(root,false,config)))
                throw new System.InvalidOperationException("Hot spring registration failed: "+root.name);
        }
    }
}
}
