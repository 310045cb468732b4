; Cabeçalho de programa DOS (projeto.com)
bits 16
org 0x100
jmp [ROTINAINICIAL]
