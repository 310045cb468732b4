; Cabeçalho de binário simples (projeto.sys)
bits 16
org 0
jmp [ROTINAINICIAL]
