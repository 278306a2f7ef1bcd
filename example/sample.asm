clear:
    xor a,a
    ld (hl),a
    ret

main:
    ld hl,c000
    ld b,10
loop:
    call clear
    inc hl
    dec b
    jr nz,loop
    ld a,(ff00+44)
    cp a,90
wait:
    jr wait
