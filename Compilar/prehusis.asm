; Cabeçalho de programa HUSIS (projeto.prg)
bits 16
org 0
jmp [ROTINAINICIAL]
