/*
 * Builds the bronze collar that holds the horn at position t along a curve defined by Center, Up
 * and Radius. The collar is a procedural ring mesh, with primitive feet, arms and rivets on both
 * sides. Saddle gives the support block beneath the same point.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PortableShips
{
    internal static class WindHornBindings
    {
        internal const float HornScale=1.65f;
        /// <summary>
        /// The horn's centreline runs in the local y-z plane, from (0, 1, -.48) at t=0 to (0,
        /// 1.462, .5925) at t=1.
        /// </summary>
        private static Vector3 Center(float t)=>new Vector3(0f,1f+.462f*t*t,-.48f+1.0725f*t);
        private static Vector3 Up(float t)=>new Vector3(0f,.65f,-.56f*t).normalized;
        /// <summary>
        /// Radius grows with t². At t=.5 the value is 1.65·(.012+.108·.25)=.06435.
        /// </summary>
        private static float Radius(float t)=>HornScale*Mathf.Lerp(.012f,.12f,t*t);
        internal static Vector3 Saddle(float t,out float height)
        {
            // Height runs from the base level .94 up to just below the horn's underside, with a
            // minimum of .025. The block is centred halfway up.
            float top=Center(t).y-Up(t).y*(Radius(t)+.02f)+.018f;
            height=Mathf.Max(.025f,top-.94f);
            return new Vector3(0f,.94f+height*.5f,Center(t).z);
        }
        internal static void Add(Transform parent,float t,Material bronze)
        {
            var vertices=new List<Vector3>();var uvs=new List<Vector2>();var triangles=new List<int>();
            // There are 25 rings of 4 slots. Slots 0 and 1 sit at t-.022 and slots 2 and 3 at
            // t+.022. Slots 0 and 3 hug the horn at +.003 and slots 1 and 2 stand out at +.02,
            // giving a closed band cross-section. Ring 24 repeats the angle of ring 0 so the UV
            // seam at u=1 has its own vertices.
            for(int ring=0;ring<=24;ring++)for(int slot=0;slot<4;slot++)
            {
                float u=t+(slot<2?-.022f:.022f);
                float angle=ring*Mathf.PI*2f/24f;
                float wall=Radius(u)+(slot==0||slot==3?.003f:.02f);
                vertices.Add(Center(u)+wall*(Vector3.right*Mathf.Cos(angle)+Up(u)*Mathf.Sin(angle)));
                uvs.Add(new Vector2(ring/24f,slot/3f));
                if(ring!=24)
                {
                    // (slot+1)%4 wraps slot 3 back to slot 0 to close the cross-section. No quads
                    // start at ring 24.
                    int current=ring*4+slot,nextRing=(ring+1)*4+slot,nextSlot=ring*4+(slot+1)%4,nextRingSlot=(ring+1)*4+(slot+1)%4;
                    triangles.AddRange(new[]{current,nextRing,nextRingSlot,current,nextRingSlot,nextSlot});
                }
            }
            var mesh=new Mesh{name="PortableShips_HornBronzeBinding"};
            mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);
            mesh.RecalculateNormals();mesh.RecalculateBounds();
            var visual=new GameObject("Fitted bronze collar");
            visual.transform.SetParent(parent,false);
            visual.AddComponent<MeshFilter>().sharedMesh=mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial=bronze;
            // A runtime-created Mesh is not freed with its GameObject, so WindHornBindingMesh
            // destroys it in OnDestroy.
            visual.AddComponent<WindHornBindingMesh>().Mesh=mesh;
            foreach(int side in new[]{-1,1})
            {
                float x=side*(Radius(t)+.055f);
                Vector3 foot=new Vector3(x,.972f,Center(t).z);
                Part(parent,PrimitiveType.Cube,"Bolted bronze foot",foot,new Vector3(.105f,.024f,.14f),bronze);
                Vector3 top=Center(t)+Vector3.right*(side*(Radius(t)+.009f))-Up(t)*(Radius(t)*.25f);
                // The arm spans from the foot to a point on the horn's side. Its length gets .025
                // extra, and it is rotated so its local up points from the foot to that point.
                var arm=Part(parent,PrimitiveType.Cube,"Bronze retaining arm",(foot+top)*.5f,new Vector3(.027f,Vector3.Distance(foot,top)+.025f,.045f),bronze);
                arm.transform.localRotation=Quaternion.FromToRotation(Vector3.up,top-foot);
                foreach(float z in new[]{-.045f,.045f})
                    Part(parent,PrimitiveType.Sphere,"Bronze rivet",foot+new Vector3(0f,.018f,z),new Vector3(.034f,.018f,.034f),bronze);
            }
        }
        private static GameObject Part(Transform parent,PrimitiveType shape,string name,Vector3 center,
            Vector3 size,Material material)
        {
            var part=GameObject.CreatePrimitive(shape);part.name=name;
            // The collider is removed immediately so the decorative parts never take part in
            // physics.
            Object.DestroyImmediate(part.GetComponent<Collider>());part.transform.SetParent(parent,false);
            part.transform.localPosition=center;part.transform.localScale=size;
            part.GetComponent<MeshRenderer>().sharedMaterial=material;return part;
        }
    }
    internal sealed class WindHornBindingMesh:MonoBehaviour
    {
        internal Mesh Mesh;
        private void OnDestroy(){if(Mesh)Object.Destroy(Mesh);}
    }
}
