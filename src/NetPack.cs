/*
 * Converts lists of values to byte arrays and back in two little-endian formats. Pack3 writes a
 * count byte, then for each value a one-byte type tag and a payload whose size the tag fixes or a
 * 4-byte length gives. Unsigned integers use only as many bytes as they need, sized from the
 * MaxValues table that the static constructor fills. Pack2 turns every value into UTF-8 text
 * behind a 4-byte length, after a 4-byte count, and unpacks only to strings. The unpack methods
 * check each read against the range end with EndOf and Require, throwing
 * ArgumentOutOfRangeException instead of reading past it.
 */
using System;namespace EvleRio.Network.Helpers{ 
 					public static class NetPack{ 
 						static NetPack(){ 
 							// MaxValues[x] is the largest unsigned value that fits in x+1 bytes:
 							// 255, 65535, up to 2^56-1 at index 6. Index 7 is set directly because
 							// 2^64 does not fit in a ulong.
 							MaxValues=new ulong[8];for(ulong x=0; x<8; x++){ 
 								if(x==7){MaxValues[x]=ulong.MaxValue;} 
 								 					else{ 
 										 									MaxValues[x]=Pow(2,(x+1)*8)-1; 
 									} 
 							} 
 						} 
 						 						private static ulong Pow(ulong a,ulong b){ 
 							if(b==0){return 1;}if(b==1){return a;}return a*Pow(a,b-1); 
 						} 
 						private static readonly ulong[] MaxValues; 

 						private static int EndOf(byte[] packed,int offset,int count){ 
 							// Returns the exclusive end of the range; comparing offset with
 							// Length-count avoids overflowing offset+count.
 							if(offset<0 || count<0 || offset>packed.Length-count){throw new ArgumentOutOfRangeException("count");} 
 							return offset+count; 
 						} 
 						private static void Require(int offset,int length,int end){ 
 							// Throws unless length bytes remain before end, including for a
 							// negative length from a corrupt header; written as end-length so a
 							// huge length cannot overflow.
 							if(length<0 || offset>end-length){throw new ArgumentOutOfRangeException("packed","Packed data is shorter than its header states.");} 
 						} 

 						
 					public static byte[] Pack3(params object[] toPack){			
 						// The count is stored in one byte, so at most 255 values fit.
 						if(toPack.Length>255){ 
 							throw new ArgumentOutOfRangeException("Maximum pack length is 255!"); 
 						} 
 						 						byte[] packed=new byte[]{(byte)toPack.Length}; 
 						int packedLength=packed.Length; 
 						for(int i=0; i<toPack.Length; i++){							 
 							// An enum is replaced by its underlying integer in toPack itself, so
 							// it unpacks as long or ulong, not as the enum.
 							if(toPack[i] is Enum){ 
 								toPack[i]=System.Convert.ChangeType(toPack[i],Enum.GetUnderlyingType(toPack[i].GetType())); 
 							} 
 							byte type; byte[] serialized; 
 							if(toPack[i]==null){ 
 								 								type=0x00;serialized=new byte[0]; 
 							}else{ 
 								if(toPack[i] is Guid){ 
 									 									type=0x0D; 
 									serialized=((Guid)toPack[i]).ToByteArray(); 
 								} 
 								else if(toPack[i] is bool){ 
 									if((bool)toPack[i]==true){type=0x09;}else{type=0x08;} 
 									serialized=new byte[0]; 
 								} 
 								 								else if(toPack[i] is float){type=0x0A;serialized=LittleEndianBitConverter.GetBytes((float)toPack[i]); 
 								}else if(toPack[i] is double){type=0x0B;serialized=LittleEndianBitConverter.GetBytes((double)toPack[i]); 
 								}else if(toPack[i] is decimal){type=0x0C;serialized=LittleEndianBitConverter.GetBytes((decimal)toPack[i]); 
 								}else if(toPack[i] is char){type=0x0F;serialized=LittleEndianBitConverter.GetBytes((char)toPack[i]); 
 								}else if(toPack[i] is long || toPack[i] is int || toPack[i] is short || toPack[i] is sbyte){ 
 									// Every signed width takes tag 23 (15 plus the 8 entries of
 									// MaxValues) and a full 8-byte payload.
 									long n=System.Convert.ToInt64(toPack[i]); ulong nn=(ulong)MaxValues.Length; type=(byte)(15+nn); 
 									byte[] b=LittleEndianBitConverter.GetBytes(n); 
 									serialized=new byte[nn]; 
 									b.CopyTo(serialized,0);								 
 								}else if(toPack[i] is ulong || toPack[i] is uint || toPack[i] is ushort || toPack[i] is byte){ 
 									ulong n0=System.Convert.ToUInt64(toPack[i]);int bi=0; 
 									// Finds the smallest width whose maximum covers the value; the
 									// last entry is ulong.MaxValue, so the loop always stops by
 									// index 7. For example, 300 exceeds 255 but not 65535, so bi
 									// is 1, the tag is 25 and two bytes are kept.
 									for(; bi<MaxValues.Length; bi++){if(n0<=MaxValues[bi]){break;}} 
 									type=(byte)(24+bi); 
 									byte[] b=LittleEndianBitConverter.GetBytes(n0); 
 									serialized=new byte[bi+1]; 
 									// Keeping the low bi+1 bytes of the little-endian form drops
 									// only high zero bytes.
 									System.Array.Copy(b,serialized,bi+1); 
 								}else{ 
 									//Serialize to string								 
 									string ser; 
 									if(toPack[i] is string){ 
 										ser=(toPack[i] as string); 
 									}else{ 
 										// Such values come back from Unpack3 as their JSON text,
 										// not the original type.
 										ser=Serialization.JSON.Serialize(toPack[i],false); 
 									} 
 									serialized=System.Text.Encoding.UTF8.GetBytes(ser); 
 									type=0x04; 
 									 									byte[] la=LittleEndianBitConverter.GetBytes(serialized.Length); 
 									 									System.Array.Resize(ref serialized,serialized.Length+4); 
 									 				  					// The array has grown by 4, so shifting from the end
 									 				  					// moves each text byte before it can be overwritten,
 									 				  					// freeing the first 4 bytes for the length.
 									 				  					for(int j=serialized.Length-1; j>=4; j--){ 
 										 										serialized[j]=serialized[j-4]; 
 									} 
 									 									serialized[0]=la[0]; 
 									serialized[1]=la[1]; 
 									serialized[2]=la[2]; 
 									serialized[3]=la[3]; 
 								} 
 							}

 							 							// Grows the output by one tag byte plus the payload;
 							 							// packedLength is the next free position.
 							 							System.Array.Resize(ref packed,packed.Length+1+serialized.Length); 
 							 							packed[packedLength]=type; 
 							packedLength++; 
 							 							serialized.CopyTo(packed,packedLength);						 
 							packedLength+=serialized.Length; 
 						} 
 						return packed; 
 					} 

 					public static object[] Unpack3(byte[] packed){ 
 						return Unpack3(packed,0,packed.Length); 
 					} 

 					public static object[] Unpack3(byte[] packed,int offset,int count){ 
 						int end=EndOf(packed,offset,count);Require(offset,1,end); 
 						byte num=packed[offset];offset+=1; 
 						object[] unpacked=new object[num];for(int i=0; i<num; i++){ 
 							Require(offset,1,end); 
 							byte type=packed[offset];offset+=1; 
 							// Tags 0x01 to 0x03 are read like 0x04, though Pack3 writes only 0x04.
 							if((type>=0x01)&&(type<=0x04)){ 
 								Require(offset,4,end); 
 								int len=LittleEndianBitConverter.ToInt32(packed,offset);offset+=4; 
 								Require(offset,len,end); 
 								unpacked[i]=System.Text.Encoding.UTF8.GetString(packed,offset,len);offset+=len; 
 							}else if(type==0x08){unpacked[i]=false; 
 							}else if(type==0x09){unpacked[i]=true; 
 							}else if(type==0x0A){Require(offset,4,end);unpacked[i]=LittleEndianBitConverter.ToSingle(packed,offset);offset+=4; 
 							}else if(type==0x0B){Require(offset,8,end);unpacked[i]=LittleEndianBitConverter.ToDouble(packed,offset);offset+=8; 
 							}else if(type==0x0C){Require(offset,16,end);unpacked[i]=LittleEndianBitConverter.ToDecimal(packed,offset);offset+=16; 
 							}else if(type==0x0D){ 
 								Require(offset,16,end); 
 								byte[] dat=new byte[16]; 
 								for(byte b=0; b<16; b++){dat[b]=packed[offset+b];} 
 								unpacked[i]=new Guid(dat);offset+=16; 
 							}else if(type==0x0F){ 
 								Require(offset,2,end); 
 								unpacked[i]=LittleEndianBitConverter.ToChar(packed,offset);offset+=2; 
 							}else if(type>=23 && type<=31){ 
 								// Tag 23 is a signed 8-byte integer, tags 24 to 31 an unsigned one
 								// of type-23 bytes, all little-endian.
 								int len=type==23?8:type-23;Require(offset,len,end);ulong n=0;for(int j=len-1; j>=0; j--){n=(n<<8)|packed[offset+j];} 
 								// For tag 23 the cast reinterprets the 8 bytes, so -5, written as
 								// FB followed by seven FF bytes, returns as -5. Unsigned tags
 								// always unpack as ulong.
 								unpacked[i]=type==23?(object)(long)n:n;offset+=len; 
 							}else{ 
 								// Tag 0x00, and any tag that Pack3 does not write, becomes null
 								// and consumes no payload bytes.
 								unpacked[i]=null; 
 							} 
 						} 
 						return unpacked; 
 					} 

 					
 					public static byte[] Pack2(params object[] toPack){			
 						int i; string val; 
 						int num=toPack.Length; 
 						byte[] col=LittleEndianBitConverter.GetBytes(num); 
 						byte[] packed=new byte[col.Length]; 
 						col.CopyTo(packed,0); 
 						int write=col.Length; 
 						for(i=0; i<toPack.Length; i++){ 
 							// null packs as an empty string, so Unpack2 cannot tell it from "".
 							if(toPack[i]==null){val=string.Empty; 
 							}else if(toPack[i] is Guid){ 
 								val=((Guid)toPack[i]).ToString("N"); 
 							}else if(toPack[i] is float || toPack[i] is double || toPack[i] is decimal){ 
 								// Invariant formatting keeps '.' as the decimal separator under
 								// any current culture.
 								val=(toPack[i] as IConvertible).ToString(System.Globalization.NumberFormatInfo.InvariantInfo); 
 							}else if(toPack[i] is string || toPack[i] is long || toPack[i] is short || toPack[i] is byte || toPack[i] is long || toPack[i] is bool){ 
 								val=toPack[i].ToString(); 
 							}else if(toPack[i] is INetworkPackable){ 
 								val=(toPack[i] as INetworkPackable).ToNetworkPackedString(); 
 							}else{ 
 								val=Serialization.JSON.Serialize(toPack[i],false); 
 							} 

 							 							byte[] valData=System.Text.Encoding.UTF8.GetBytes(val); 
 							byte[] valLength=LittleEndianBitConverter.GetBytes(valData.Length); 
 							System.Array.Resize<byte>(ref packed,packed.Length+valLength.Length+valData.Length); 
 							valLength.CopyTo(packed,write); 
 							// Advances by 4, the width of the length that Unpack2 reads.
 							write+=4; 
 							valData.CopyTo(packed,write); 
 							write+=valData.Length; 
 						}			
 						return packed; 
 					} 

 					public static string[] Unpack2(byte[] packed){ 
 						int i; 
 						int end=EndOf(packed,0,packed.Length);Require(0,4,end); 
 						int num=LittleEndianBitConverter.ToInt32(packed,0); 
 						int read=4; 
 						// Each entry needs at least its 4-byte length, so a count above the
 						// remaining bytes divided by 4 is rejected before allocating; with 10
 						// bytes left, at most 2 entries fit.
 						if(num<0 || num>(end-read)/4){throw new ArgumentOutOfRangeException("packed","Packed data is shorter than its header states.");} 
 						string[] data=new string[num];for(i=0; i<num; i++){ 
 							Require(read,4,end); 
 							int valLength=LittleEndianBitConverter.ToInt32(packed,read); 
 							read+=4; 
 							Require(read,valLength,end); 
 							if(valLength==0){data[i]=string.Empty; 
 							}else{ 
 								data[i]=System.Text.Encoding.UTF8.GetString(packed,read,valLength); 
 							} 
 							read+=valLength; 
 						} 
 						return data; 
 					} 

 					public static string[] Unpack2(byte[] packed,int offset,int count){ 
 						int k;				 						int end=EndOf(packed,offset,count);Require(offset,4,end); 
 						int num=LittleEndianBitConverter.ToInt32(packed,offset);offset+=4; 
 						if(num<0 || num>(end-offset)/4){throw new ArgumentOutOfRangeException("packed","Packed data is shorter than its header states.");} 
 						string[] data=new string[num];for(k=0; k<num; k++){ 
 							Require(offset,4,end); 
 							int valLength=LittleEndianBitConverter.ToInt32(packed,offset);offset+=4; 
 							Require(offset,valLength,end); 
 							if(valLength==0){data[k]=string.Empty; 
 							}else{ 
 								data[k]=System.Text.Encoding.UTF8.GetString(packed,offset,valLength); 
 							} 
 							offset+=valLength; 
 						} 
 						return data; 
 					} 
 } 
} 
