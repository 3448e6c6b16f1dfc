; Stand-in ROM for the emulator (xa65). It is not the Oraos ROM, it is written from the
; emulators own code (the rows and codes of C6502.checkKeys and KeyBoardPorts, the video layout
; of myView.FillOV, the beeper at $8800 and the tape pulses of C6502.GetLocation_Rest) and does
; only what the emulator needs to show it works, a banner, typing, the cursor keys and a tape load.
;
; Build (see README),  xa -o orao13.bin orao.s   and   xa -DOLD -o orao12.bin orao.s
; then the first 8 KB is BASnn.ROM ($C000-$DFFF) and the last 8 KB CRTnn.ROM ($E000-$FFFF).

VIDEO	= $60		; video RAM $6000-$7FFF, 256 lines of 32 bytes
TAPE	= $87FF		; tape input, a run of $FF reads is one pulse
BEEPER	= $8800		; every write toggles the beeper

new	= $A0		; this scans 20 rows (bits 7..4, 0 = pressed)
old	= $C0		; the previous scans rows
old2	= $80		; the rows of the scan before that
col	= $E0		; cursor, text cell 0-31 across, 0-31 down
row	= $E1
inv	= $E2		; $FF draws inverted
shift	= $E3		; $FF while Shift (17) is held, in one of the last three scans
ctrl	= $E4		; $FF while Ctrl (29) is held, in one of the last three scans
edge	= $E5		; keys newly pressed
kidx	= $E6		; index into keys
sx	= $E7		; row being looked at
tmp	= $E8
tb	= $E9		; tape byte being read
vp	= $EA		; pointer into video RAM
gp	= $EC		; pointer to a glyph
ptr	= $EE		; pointer to a keyboard row
firstc	= $0200		; code drawn in the first cell of each text line

	*=$C000

; codes of the glyphs below, in the same order
chars
	.byt 65,66,67,68,69,70,71,72,73,74,75,76,77,78,79,80
	.byt 81,82,83,84,85,86,87,88,89,90,48,49,50,51,52,53
	.byt 54,55,56,57,32,44,46,59,39,47,96,92,93,91,61,45
NCHARS = 48
; 8x8 glyphs, top line first; bit 0 is the leftmost pixel
glyphs
	.byt $1C,$22,$22,$3E,$22,$22,$22,$00	; A
	.byt $1E,$22,$22,$1E,$22,$22,$1E,$00	; B
	.byt $1C,$22,$02,$02,$02,$22,$1C,$00	; C
	.byt $1E,$22,$22,$22,$22,$22,$1E,$00	; D
	.byt $3E,$02,$02,$1E,$02,$02,$3E,$00	; E
	.byt $3E,$02,$02,$1E,$02,$02,$02,$00	; F
	.byt $1C,$22,$02,$3A,$22,$22,$3C,$00	; G
	.byt $22,$22,$22,$3E,$22,$22,$22,$00	; H
	.byt $1C,$08,$08,$08,$08,$08,$1C,$00	; I
	.byt $38,$10,$10,$10,$10,$12,$0C,$00	; J
	.byt $22,$12,$0A,$06,$0A,$12,$22,$00	; K
	.byt $02,$02,$02,$02,$02,$02,$3E,$00	; L
	.byt $22,$36,$2A,$2A,$22,$22,$22,$00	; M
	.byt $22,$22,$26,$2A,$32,$22,$22,$00	; N
	.byt $1C,$22,$22,$22,$22,$22,$1C,$00	; O
	.byt $1E,$22,$22,$1E,$02,$02,$02,$00	; P
	.byt $1C,$22,$22,$22,$2A,$12,$2C,$00	; Q
	.byt $1E,$22,$22,$1E,$0A,$12,$22,$00	; R
	.byt $3C,$02,$02,$1C,$20,$20,$1E,$00	; S
	.byt $3E,$08,$08,$08,$08,$08,$08,$00	; T
	.byt $22,$22,$22,$22,$22,$22,$1C,$00	; U
	.byt $22,$22,$22,$22,$22,$14,$08,$00	; V
	.byt $22,$22,$22,$2A,$2A,$2A,$14,$00	; W
	.byt $22,$22,$14,$08,$14,$22,$22,$00	; X
	.byt $22,$22,$14,$08,$08,$08,$08,$00	; Y
	.byt $3E,$20,$10,$08,$04,$02,$3E,$00	; Z
	.byt $1C,$22,$32,$2A,$26,$22,$1C,$00	; 0
	.byt $08,$0C,$08,$08,$08,$08,$1C,$00	; 1
	.byt $1C,$22,$20,$10,$08,$04,$3E,$00	; 2
	.byt $3E,$10,$08,$10,$20,$22,$1C,$00	; 3
	.byt $10,$18,$14,$12,$3E,$10,$10,$00	; 4
	.byt $3E,$02,$1E,$20,$20,$22,$1C,$00	; 5
	.byt $18,$04,$02,$1E,$22,$22,$1C,$00	; 6
	.byt $3E,$20,$10,$08,$04,$04,$04,$00	; 7
	.byt $1C,$22,$22,$1C,$22,$22,$1C,$00	; 8
	.byt $1C,$22,$22,$3C,$20,$10,$0C,$00	; 9
	.byt $00,$00,$00,$00,$00,$00,$00,$00	; space
	.byt $00,$00,$00,$00,$0C,$08,$04,$00	; ,
	.byt $00,$00,$00,$00,$00,$0C,$0C,$00	; .
	.byt $00,$0C,$0C,$00,$0C,$08,$04,$00	; ;
	.byt $08,$08,$04,$00,$00,$00,$00,$00	; apostrophe
	.byt $00,$20,$10,$08,$04,$02,$00,$00	; /
	.byt $04,$08,$10,$00,$00,$00,$00,$00	; `
	.byt $00,$02,$04,$08,$10,$20,$00,$00	; backslash
	.byt $1C,$10,$10,$10,$10,$10,$1C,$00	; ]
	.byt $1C,$04,$04,$04,$04,$04,$1C,$00	; [
	.byt $00,$00,$3E,$00,$3E,$00,$00,$00	; =
	.byt $00,$00,$00,$3E,$00,$00,$00,$00	; -

; the keyboard rows, in the order of C6502.KeyBoardPorts
ports_lo	.byt <$83FE,<$83FF,<$85FE,<$85FF,<$86FE,<$86FF,<$877E,<$877F,<$87BE,<$87BF,<$87DE,<$87DF,<$87FA,<$87FB,<$87F6,<$87F7,<$87EE,<$87EF,<$87FC,<$87FD
ports_hi	.byt >$83FE,>$83FF,>$85FE,>$85FF,>$86FE,>$86FF,>$877E,>$877F,>$87BE,>$87BF,>$87DE,>$87DF,>$87FA,>$87FB,>$87F6,>$87F7,>$87EE,>$87EF,>$87FC,>$87FD
; for each row, the codes of checkKeys behind bits 7, 6, 5 and 4 (0, no key)
keys
	.byt 61,91,93,80	; $83FE, = [ ] P
	.byt 0,0,48,45	; $83FF, 0 0 0 -
	.byt 96,47,39,59	; $85FE, ` / apostrophe ;
	.byt 0,0,92,8	; $85FF, 0 0 backslash 8
	.byt 78,71,72,70	; $86FE, N G H F
	.byt 0,0,86,66	; $86FF, 0 0 V B
	.byt 89,83,65,68	; $877E, Y S A D
	.byt 0,0,67,88	; $877F, 0 0 C X
	.byt 77,75,74,76	; $87BE, M K J L
	.byt 0,0,46,44	; $87BF, 0 0 . ,
	.byt 49,87,81,69	; $87DE, 1 W Q E
	.byt 0,0,51,50	; $87DF, 0 0 3 2
	.byt 134,133,132,131	; $87FA, 134 133 132 131
	.byt 0,0,17,32	; $87FB, 0 0 17 32
	.byt 54,84,90,82	; $87F6, 6 T Z R
	.byt 0,0,52,53	; $87F7, 0 0 4 5
	.byt 55,85,73,79	; $87EE, 7 U I O
	.byt 0,0,57,56	; $87EF, 0 0 9 8
	.byt 22,20,19,21	; $87FC, 22 20 19 21
	.byt 0,0,29,28	; $87FD, 0 0 29 28

banner	.asc "STAND-IN ROM "
#ifdef OLD
	.asc "12",0
#else
	.asc "13",0
#endif

	.dsb $E000-*,$FF

reset	sei
	cld
	ldx #$FF
	txs
	lda #$F0
	ldx #19
r1	sta old,x
	sta old2,x
	dex
	bpl r1
	lda #0
	sta inv
	jsr cls
	ldx #0
r2	stx sx
	lda banner,x
	beq r3
	jsr putc
	ldx sx
	inx
	bne r2
r3	jsr newline
main	jsr scan
	jmp main

; read the 20 rows and act once on each key in the scan after the first that saw it pressed, held
; or not, as the emulator releases a key 20 row reads after its press; Shift and Ctrl are held for
; it if this scan, the one before or the one after saw them, as they are set after the key
scan	ldx #19
s1	lda ports_lo,x
	sta ptr
	lda ports_hi,x
	sta ptr+1
	ldy #0
	lda (ptr),y
	and #$F0
	sta new,x
	dex
	bpl s1
	ldy #0
	lda new+13
	and old+13
	and old2+13
	and #$20
	bne s2
	dey
s2	sty shift
	ldy #0
	lda new+19
	and old+19
	and old2+19
	and #$20
	bne s3
	dey
s3	sty ctrl
	ldx #19
e1	lda old,x
	eor #$FF
	and old2,x
	sta edge
	lda old,x
	sta old2,x
	lda new,x
	sta old,x
	txa
	asl
	asl
	sta kidx
	stx sx
e2	lda edge
	beq e4
	asl edge
	bcc e3
	ldy kidx
	lda keys,y
	jsr act
e3	inc kidx
	jmp e2
e4	ldx sx
	dex
	bpl e1
	rts

; act on the key whose code is in A
act	beq x9
	cmp #17
	beq x9
	cmp #29
	beq x9
	ldy shift
	sty inv
	cmp #28
	beq cr
	cmp #8
	beq del
	cmp #72
	bne x1
	ldy ctrl
	bne del
x1	cmp #19
	beq up
	cmp #20
	beq down
	cmp #21
	beq left
	cmp #22
	beq right
	jsr putc
	beq click
x9	rts

up	lda row
	beq x9
	dec row
	jmp click
down	lda row
	cmp #31
	beq x9
	inc row
	jmp click
left	lda col
	beq x9
	dec col
	jmp click
right	lda col
	cmp #31
	beq x9
	inc col
	jmp click

cr	ldy row
	lda firstc,y
	cmp #76
	bne cr1
	jsr tape
cr1	jsr newline
	jmp click

; erase the cell before the cursor
del	lda col
	bne d1
	lda row
	beq x9
	dec row
	lda #32
	sta col
d1	dec col
	lda #0
	sta inv
	ldy col
	bne d2
	ldy row
	sta firstc,y
d2	lda #32
	jsr find
	jsr draw

; a short tone on the beeper
click	ldx #60
k1	sta BEEPER
	ldy #40
k2	dey
	bne k2
	dex
	bne k1
	rts

; draw the glyph of the code in A at the cursor and advance; Z is set when it had one
putc	jsr find
	bne p9
	ldy col
	bne p1
	ldy row
	sta firstc,y
p1	jsr draw
	jsr adv
	lda #0
p9	rts

; X = the glyph index of the code in A; Z is set when there is one
find	ldx #NCHARS-1
f1	cmp chars,x
	beq f2
	dex
	bpl f1
f2	rts

; draw glyph X at the cursors cell, each line EOR inv
draw	lda #0
	sta gp+1
	txa
	asl
	rol gp+1
	asl
	rol gp+1
	asl
	rol gp+1
	clc
	adc #<glyphs
	sta gp
	lda gp+1
	adc #>glyphs
	sta gp+1
	lda col
	sta vp
	lda row
	clc
	adc #VIDEO
	sta vp+1
	ldy #0
dr1	lda (gp),y
	eor inv
	sty tmp
	ldy #0
	sta (vp),y
	lda vp
	clc
	adc #32
	sta vp
	ldy tmp
	iny
	cpy #8
	bne dr1
	rts

adv	inc col
	lda col
	cmp #32
	bne a9
newline	lda #0
	sta col
	inc row
	lda row
	cmp #32
	bne a9
cls	lda #0
	sta vp
	sta col
	sta row
	tay
	ldx #VIDEO
	stx vp+1
c1	sta (vp),y
	iny
	bne c1
	inc vp+1
	ldx vp+1
	cpx #$80
	bne c1
	ldx #31
c2	sta firstc,x
	dex
	bpl c2
a9	rts

; load the tape into video RAM from the next text line on, a run of over 35 $FF reads is a 1 bit,
; a shorter one a 0, least significant bit first; it ends when no $FF comes within 255 reads
tape	ldy row
	iny
	cpy #32
	bcs t9
	tya
	clc
	adc #VIDEO
	sta vp+1
	lda #0
	sta vp
t1	ldx #8
t2	ldy #0
t3	lda TAPE
	bmi t4
	iny
	bne t3
t9	rts
t4	ldy #1
t5	lda TAPE
	bpl t6
	iny
	bne t5
t6	cpy #36
	ror tb
	dex
	bne t2
	lda tb
	ldy #0
	sta (vp),y
	inc vp
	bne t1
	inc vp+1
	lda vp+1
	cmp #$80
	bne t1
	rts

nmi
irq	rti

	.dsb $FFFA-*,$FF
	.word nmi, reset, irq
