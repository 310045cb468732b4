; Fim do projeto
