φEnd: end
φZ2R: mov4 x1, [sp-7]
z2r x0, x1
ret
φR2Z: mov8 x1, [sp-11]
r2z x0, x1
ret
φZ2Char: mov4 x1, [sp-7]
z2char x0, x1
ret
φChar2Z: mov2 x1, [sp-5]
char2z x0, x1
ret
φMod: mov4 x1, [sp-11]
mov4 x2, [sp-7]
mod x0, x1, x2
ret
φιNotBool: mov1 x1, [sp-4]
not1 x0, x1
ret
φιNotZ: mov4 x1, [sp-7]
not4 x0, x1
ret
φShiftLeft: mov4 x1, [sp-11]
mov4 x2, [sp-7]
shl x0, x1, x2
ret
φShiftRight: mov4 x1, [sp-11]
mov4 x2, [sp-7]
shr x0, x1, x2
ret
φLog: mov8 x1, [sp-19]
mov8 x2, [sp-11]
log x0, x1, x2
ret
φSin: mov8 x1, [sp-11]
sin x0, x1
ret
φCos: mov8 x1, [sp-11]
cos x0, x1
ret
φTan: mov8 x1, [sp-11]
tan x0, x1
ret
φArcSin: mov8 x1, [sp-11]
asin x0, x1
ret
φArcCos: mov8 x1, [sp-11]
acos x0, x1
ret
φArcTan: mov8 x1, [sp-11]
atan x0, x1
ret
φRnd: rnd x0
ret
φRndInit: rndi
ret
φTick: tick x0
ret
φTickShang: ticksh x0
ret
φDelete: mov4 hp, [sp-7]
del
ret
φSize: mov4 hp, [sp-7]
size x0
ret
φDoEvents: doe
ret
φDebug: mov4 x0, [sp-7]
debug
ret
φExDelete: mov4 x0, [sp-7]
exdel
ret
φZ2Str: mov4 x1, [sp-7]
z2str
ret
φZ2StrB: mov4 x1, [sp-7]
z2strb
ret
φZ2StrH: mov4 x1, [sp-7]
z2strh
ret
φR2Str: mov8 x1, [sp-11]
r2str
ret
φStr2Z: mov4 x2, [sp-7]
str2z
mov4 x3, φξResult
jmp x3
φStrB2Z: mov4 x2, [sp-7]
strb2z
mov4 x3, φξResult
jmp x3
φStrH2Z: mov4 x2, [sp-7]
strh2z
mov4 x3, φξResult
jmp x3
φStr2R: mov4 x2, [sp-7]
str2r
mov4 x3, φξResult
jmp x3
φArrayCopy: mov4 x0, [sp-23]
mov4 x1, [sp-19]
mov4 x2, [sp-15]
mov4 x3, [sp-11]
mov4 x4, [sp-7]
arrcpy
ret
φArrayCompare: mov4 x1, [sp-11]
mov4 x2, [sp-7]
arrcmp
ret
φCreateReader: mov4 x2, [sp-7]
newreader
mov4 x3, φξResult
jmp x3
φCreateWriter: mov4 x2, [sp-7]
newwriter
mov4 x3, φξResult
jmp x3
φCloseReader: mov4 x1, [sp-7]
closereader
ret
φCloseWriter: mov4 x1, [sp-7]
closewriter
ret
φReaderLen: mov4 x2, [sp-7]
readerlen
mov4 x3, φξResult
jmp x3
φReadBool: mov4 x2, [sp-7]
read1
mov4 x3, φξResult
jmp x3
φReadChar: mov4 x2, [sp-7]
read2
mov4 x3, φξResult
jmp x3
φReadZ: mov4 x2, [sp-7]
read4
mov4 x3, φξResult
jmp x3
φReadR: mov4 x2, [sp-7]
read8
mov4 x3, φξResult
jmp x3
φReadArray: mov4 x2, [sp-11]
mov4 x3, [sp-7]
readarray
mov4 x3, φξResult
jmp x3
φWriteBool: mov4 x1, [sp-8]
mov1 x2, [sp-4]
write1
ret
φWriteChar: mov4 x1, [sp-9]
mov2 x2, [sp-5]
write2
ret
φWriteZ: mov4 x1, [sp-11]
mov4 x2, [sp-7]
write4
ret
φWriteR: mov4 x1, [sp-15]
mov8 x2, [sp-11]
write8
ret
φWriteArray: mov4 x1, [sp-11]
mov4 x2, [sp-7]
writearray
ret
φKey: mov4 x1, [sp-7]
key
ret
φLeft: left
ret
φRight: right
ret
φMiddle: middle
ret
φMouseιdZ: mousedz
ret
φMouseX: mousex
ret
φMouseY: mousey
ret
φClear: clear
ret
φPresent: present
ret
φCreateSurface: mov4 x2, [sp-8]
mov1 x3, [sp-4]
newsurf
mov4 x3, φξResult
jmp x3
φSurfaceDX: mov4 x2, [sp-7]
surfdx
mov4 x3, φξResult
jmp x3
φSurfaceDY: mov4 x2, [sp-7]
surfdy
mov4 x3, φξResult
jmp x3
φBlt: mov4 x1, [sp-40]
mov4 x2, [sp-36]
mov4 x3, [sp-32]
mov4 x4, [sp-28]
mov4 x5, [sp-24]
mov4 x6, [sp-20]
mov4 x7, [sp-16]
mov4 x8, [sp-12]
mov4 x9, [sp-8]
mov1 x10, [sp-4]
blt
ret
φDrawLine: mov4 x1, [sp-23]
mov4 x2, [sp-19]
mov4 x3, [sp-15]
mov4 x4, [sp-11]
mov4 x5, [sp-7]
drawline
ret
φDrawBox: mov4 x1, [sp-28]
mov4 x2, [sp-24]
mov4 x3, [sp-20]
mov4 x4, [sp-16]
mov4 x5, [sp-12]
mov4 x6, [sp-8]
mov1 x7, [sp-4]
drawbox
ret
φDrawRBox: mov4 x1, [sp-36]
mov4 x2, [sp-32]
mov4 x3, [sp-28]
mov4 x4, [sp-24]
mov4 x5, [sp-20]
mov4 x6, [sp-16]
mov4 x7, [sp-12]
mov4 x8, [sp-8]
mov1 x9, [sp-4]
drawrbox
ret
φDrawEllipse: mov4 x1, [sp-28]
mov4 x2, [sp-24]
mov4 x3, [sp-20]
mov4 x4, [sp-16]
mov4 x5, [sp-12]
mov4 x6, [sp-8]
mov1 x7, [sp-4]
drawellipse
ret
φDrawText: mov4 x1, [sp-35]
mov8 x2, [sp-31]
mov4 x3, [sp-23]
mov4 x4, [sp-19]
mov4 x5, [sp-15]
mov4 x6, [sp-11]
mov4 x7, [sp-7]
drawtext
ret
φCreateSoundBuffer: mov4 x2, [sp-7]
newsndbuf
mov4 x3, φξResult
jmp x3
φGetVolume: mov4 x2, [sp-7]
getvolume
mov4 x3, φξResult
jmp x3
φSetVolume: mov4 x1, [sp-11]
mov4 x2, [sp-7]
setvolume
ret
φPlay: mov4 x1, [sp-8]
mov1 x2, [sp-4]
play
ret
φStop: mov4 x1, [sp-7]
stop
ret
φArrayCharCreate: mov4 x1, [sp-7]
mov4 x2, 2
mul4 x3, x1, x2
new x3
mov4 x0, hp
ret
φArrayCharGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov4 x2, 2
mul4 x3, x1, x2
mov2 x0, [hp->x3]
ret
φArrayCharSet: mov4 hp, [sp-13]
mov4 x1, [sp-9]
mov4 x2, 2
mul4 x3, x1, x2
mov2 x4, [sp-5]
mov2 [hp->x3], x4
ret
φArrayCharLen: mov4 hp, [sp-7]
size x1
mov4 x2, 2
div4 x0, x1, x2
ret
φArrayZCreate: mov4 x1, [sp-7]
mov4 x2, 4
mul4 x3, x1, x2
new x3
mov4 x0, hp
ret
φArrayZGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov4 x2, 4
mul4 x3, x1, x2
mov4 x0, [hp->x3]
ret
φArrayZSet: mov4 hp, [sp-15]
mov4 x1, [sp-11]
mov4 x2, 4
mul4 x3, x1, x2
mov4 x4, [sp-7]
mov4 [hp->x3], x4
ret
φArrayZLen: mov4 hp, [sp-7]
size x1
mov4 x2, 4
div4 x0, x1, x2
ret
φArrayRCreate: mov4 x1, [sp-7]
mov4 x2, 8
mul4 x3, x1, x2
new x3
mov4 x0, hp
ret
φArrayRGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov4 x2, 8
mul4 x3, x1, x2
mov8 x0, [hp->x3]
ret
φArrayRSet: mov4 hp, [sp-19]
mov4 x1, [sp-15]
mov4 x2, 8
mul4 x3, x1, x2
mov8 x4, [sp-11]
mov8 [hp->x3], x4
ret
φArrayRLen: mov4 hp, [sp-7]
size x1
mov4 x2, 8
div4 x0, x1, x2
ret
φStructCreate: mov4 x1, [sp-7]
new x1
mov4 x0, hp
ret
φStructBoolGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov1 x0, [hp->x1]
ret
φStructBoolSet: mov4 hp, [sp-12]
mov4 x1, [sp-8]
mov1 x2, [sp-4]
mov1 [hp->x1], x2
ret
φStructCharGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov2 x0, [hp->x1]
ret
φStructCharSet: mov4 hp, [sp-13]
mov4 x1, [sp-9]
mov2 x2, [sp-5]
mov2 [hp->x1], x2
ret
φStructZGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov4 x0, [hp->x1]
ret
φStructZSet: mov4 hp, [sp-15]
mov4 x1, [sp-11]
mov4 x2, [sp-7]
mov4 [hp->x1], x2
ret
φStructRGet: mov4 hp, [sp-11]
mov4 x1, [sp-7]
mov8 x0, [hp->x1]
ret
φStructRSet: mov4 hp, [sp-19]
mov4 x1, [sp-15]
mov8 x2, [sp-11]
mov8 [hp->x1], x2
ret
φξResult: mov4 x3, φξResultξOk
jmpc x3, x0
mov8 x0, 0.0
ret
φξResultξOk: mov8 x0, x1
ret
