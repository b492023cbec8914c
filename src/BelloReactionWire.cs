/*
 * Encodes two packet kinds under one message byte: a fixed 20-byte firing fact for a slot, and a
 * variable-length reaction frame with shop state, flags, an animation clip name and a list of
 * prices. Byte 6 tells them apart, 0 for firing and 1 for reaction, and each reader demands its
 * own exact length. Both readers check every header byte and reserved field before building an
 * object, and on any mismatch return false with a default or null result.
 */
namespace EtgMultiplayer {
using System;
using System.Text;

internal sealed class BelloReactionFrame {
    public int Shop;public uint Sequence;public BelloShopState State;public byte HitCount;
    public bool FsmEnabled,Interactable,CatActive,EmptyFutureShops,TeleportCompleted,PreventTeleport;
    /// <summary>
    /// Clip is written as UTF-8 behind a one-byte length, and the reader accepts at most 64 prices.
    /// </summary>
    public float Facing;public string Clip="";public ushort AnimationFrame;public BelloPrice[] Prices=new BelloPrice[0];
}
internal static class BelloReactionWire {
    public const byte Message=223;
    /// <summary>
    /// MaxPacketSize works out to 28 + 96 + 64*10 = 764 bytes.
    /// </summary>
    public const int FiringSize=20,ReactionHeader=28,PriceSize=10,MaxClipBytes=96,MaxPrices=64,MaxPacketSize=ReactionHeader+MaxClipBytes+MaxPrices*PriceSize;
    public const float RefreshSeconds=.1f;
    public static byte[] WriteFiring(BelloFiringFact fact,byte revision){
        // Layout: 0-3 magic, 4 message, 5 slot, 6 zero, 7 revision, 8-11 sequence, 12-15 shop, 16
        // firing flag, 17-19 zero.
        byte[] p=new byte[FiringSize];Array.Copy(BitConverter.GetBytes((uint)1296520261),p,4);p[4]=Message;p[5]=fact.Slot;p[7]=revision;
        Array.Copy(BitConverter.GetBytes(fact.Sequence),0,p,8,4);Array.Copy(BitConverter.GetBytes(fact.Shop),0,p,12,4);p[16]=fact.IsFiring?(byte)1:(byte)0;return p;
    }
    public static bool TryReadFiring(byte[] packet,byte revision,out BelloFiringFact fact){
        fact=default(BelloFiringFact);
        if(packet==null||packet.Length!=FiringSize||BitConverter.ToUInt32(packet,0)!=1296520261||packet[4]!=Message||packet[5]<1||packet[5]>3||packet[6]!=0||
           packet[7]!=revision||packet[16]>1||packet[17]!=0||packet[18]!=0||packet[19]!=0)return false;
        fact=new BelloFiringFact{Slot=packet[5],Sequence=BitConverter.ToUInt32(packet,8),Shop=BitConverter.ToInt32(packet,12),IsFiring=packet[16]!=0};
        // Sequence zero is invalid, and shop 0 is allowed only when the fact is not firing.
        return fact.Sequence!=0&&fact.Shop>=0&&(fact.Shop!=0||!fact.IsFiring);
    }
    public static byte[] WriteReaction(BelloReactionFrame frame,byte revision){
        byte[] clip=Encoding.UTF8.GetBytes(frame.Clip);
        // The clip bytes follow the header and the 10-byte price records follow the clip, so price
        // offsets shift with the clip length.
        byte[] p=new byte[ReactionHeader+clip.Length+frame.Prices.Length*PriceSize];
        Array.Copy(BitConverter.GetBytes((uint)1296520261),p,4);p[4]=Message;p[6]=1;p[7]=revision;
        Array.Copy(BitConverter.GetBytes(frame.Sequence),0,p,8,4);Array.Copy(BitConverter.GetBytes(frame.Shop),0,p,12,4);
        p[16]=(byte)frame.State;p[17]=frame.HitCount;
        // There are six flag bits with values 1 through 32, so a valid byte is at most 63, as the
        // reader checks.
        p[18]=(byte)((frame.FsmEnabled?1:0)|(frame.Interactable?2:0)|(frame.CatActive?4:0)|(frame.EmptyFutureShops?8:0)|
            (frame.TeleportCompleted?16:0)|(frame.PreventTeleport?32:0));p[19]=(byte)clip.Length;
        // Offset 20 (FiringSize) holds the animation frame and offset 22 the price count; byte 23
        // stays zero.
        Array.Copy(BitConverter.GetBytes(frame.AnimationFrame),0,p,FiringSize,2);p[22]=(byte)frame.Prices.Length;
        Array.Copy(BitConverter.GetBytes(frame.Facing),0,p,24,4);Array.Copy(clip,0,p,ReactionHeader,clip.Length);
        for(int i=0;i<frame.Prices.Length;i++){var price=frame.Prices[i];int o=ReactionHeader+clip.Length+i*PriceSize;p[o]=price.Index;
            // Price record: 0 index, 1 flags (1 locked, 2 override present), 2-5 current price,
            // 6-9 override, or 0 when there is none.
            p[o+1]=(byte)((price.Locked?1:0)|(price.Override.HasValue?2:0));Array.Copy(BitConverter.GetBytes(price.Current),0,p,o+2,4);
            Array.Copy(BitConverter.GetBytes(price.Override??0),0,p,o+6,4);}
        return p;
    }
    public static bool TryReadReaction(byte[] packet,byte revision,out BelloReactionFrame frame){
        frame=null;if(packet==null||packet.Length<ReactionHeader||BitConverter.ToUInt32(packet,0)!=1296520261||packet[4]!=Message||packet[5]!=0||packet[6]!=1||
           packet[7]!=revision||packet[16]>6||packet[18]>63||packet[19]>MaxClipBytes||packet[22]>MaxPrices||packet[23]!=0||
           packet.Length!=ReactionHeader+packet[19]+packet[22]*PriceSize)return false;
        var result=new BelloReactionFrame{Shop=BitConverter.ToInt32(packet,12),Sequence=BitConverter.ToUInt32(packet,8),State=(BelloShopState)packet[16],
            HitCount=packet[17],FsmEnabled=(packet[18]&1)!=0,Interactable=(packet[18]&2)!=0,CatActive=(packet[18]&4)!=0,EmptyFutureShops=(packet[18]&8)!=0,
            TeleportCompleted=(packet[18]&16)!=0,PreventTeleport=(packet[18]&32)!=0,AnimationFrame=BitConverter.ToUInt16(packet,FiringSize),
            Facing=BitConverter.ToSingle(packet,24),Clip=Encoding.UTF8.GetString(packet,ReactionHeader,packet[19]),Prices=new BelloPrice[packet[22]]};
        // Unlike the firing fact, a reaction needs a positive shop id and a finite facing.
        if(result.Shop<=0||result.Sequence==0||float.IsNaN(result.Facing)||float.IsInfinity(result.Facing))return false;
        // Each index sets one bit in a 64-bit mask, e.g. index 5 sets the bit worth 32, so a
        // second price with the same index is rejected.
        ulong seen=0;for(int i=0;i<result.Prices.Length;i++){int o=ReactionHeader+packet[19]+i*PriceSize;byte index=packet[o],flags=packet[o+1];
            if(index>=MaxPrices||(seen&(1UL<<index))!=0||flags>3)return false;
            seen|=1UL<<index;result.Prices[i]=new BelloPrice{Index=index,Locked=(flags&1)!=0,Current=BitConverter.ToInt32(packet,o+2),
                Override=(flags&2)!=0?(int?)BitConverter.ToInt32(packet,o+6):null};}
        frame=result;return true;
    }
}
}
